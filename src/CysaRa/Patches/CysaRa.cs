/*
 * Harmony patches that hook realm and diplomacy logic into the game's lifecycle, AI enemy checks
 * and damage, and reshape the crafting panel. The realm patches register RPCs on Game.Start, reset
 * on ZNet.Shutdown, and tick after each ZNet.Update, with failure latches so that an exception
 * stops only the part that threw. RecipeButtonPool runs last among the UpdateRecipeList prefixes
 * and parks the old recipe row buttons in a stack. Its transpiler then routes AddRecipeToList's
 * Instantiate call through Take, which hands those buttons back. RecipeDiscoveryPatches can only
 * turn a requirement check from true to false in Hard mode, demanding the full amount at a single
 * quality. RequirementSlotPatches grows and lays out the requirement slots before
 * SetupRequirementList, so up to eight fit the span of the game's four.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;


namespace CysaRa.Patches
{
    [HarmonyPatch]
    internal static class RealmPatches
    {
        /// <summary>
        /// Pairs with ForgetRealms: registration here and the resets there bracket each session.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterRealms()
        {
            Content.Realms.RegisterRpcs();
            Content.Realms.RegisterCommand();
            Content.Diplomacy.RegisterRpcs();
        }

        /// <summary>
        /// A prefix, so the panel closes and the realm and diplomacy state is dropped before ZNet
        /// shuts down.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void ForgetRealms()
        {
            Content.RealmPanel.Close();
            Content.Realms.Reset();
            Content.Diplomacy.Reset();
        }

        /// <summary>
        /// The handle is passed to Timing.Begin and Timing.Add around each tick; Add sits in the
        /// finally so that a tick that throws is still counted.
        /// </summary>
        private static readonly int TickTiming = Timing.Part("Realms after ZNet.Update");
        /// <summary>
        /// No code in this file clears these latches, so once set they hold until the game exits,
        /// even across ZNet.Shutdown and ForgetRealms.
        /// </summary>
        private static bool _serverFailed;
        private static bool _clientFailed;

        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Update")]
        private static void RealmTick()
        {
            // Ticks go on while realms are enabled, or while HeardOn or Fighting is still true
            // after they are turned off; a null Enabled skips the tick.
            if (ZNet.instance == null || Content.Realms.Enabled == null
                || (!Content.Realms.Enabled.Value && !Content.Realms.HeardOn && !Content.Realms.Fighting))
            {
                return;
            }
            long ticksBegin = Timing.Begin();
            try
            {
                // Server and client each sit in their own try block, so a throw in ServerTick
                // still lets ClientTick run this frame and later.
                if (!_serverFailed)
                {
                    try
                    {
                        Content.Realms.ServerTick();

                    }
                    catch (Exception ex)
                    {
                        _serverFailed = true;
                        Plugin.Log.LogError("Realms tripped up on the server and stop for this session. Villages and the territory war keep going. " + ex);
                    }
                }
                if (!_clientFailed)
                {
                    try
                    {
                        Content.Realms.ClientTick();

                    }
                    catch (Exception ex)
                    {
                        _clientFailed = true;
                        Plugin.Log.LogError("Realms tripped up on this client, so the realm window and pins stop for this session. " + ex);
                    }
                }

            }
            finally
            {
                Timing.Add(TickTiming, ticksBegin);
            }
        }

        /// <summary>
        /// A postfix on every Player.Update; only the local player's instance goes further, and the
        /// _clientFailed it shares with RealmTick stops both.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        private static void RealmWindow(Player __instance)
        {
            if (_clientFailed || __instance != Player.m_localPlayer)
            {
                return;
            }
            try
            {
                Content.RealmPanel.Tick();

                // The realm key is the diplomacy key; with diplomacy on it opens the diplomacy table.
                bool diplomacy = Content.Diplomacy.Enabled != null && Content.Diplomacy.Enabled.Value;
                // The key is unset or bound to None, or neither diplomacy nor realms is on: there
                // is nothing to open.
                if (Plugin.DiplomacyKey == null || Plugin.DiplomacyKey.Value.MainKey == KeyCode.None || !diplomacy && (Content.Realms.Enabled == null || !Content.Realms.Enabled.Value))
                {
                    return;
                }
                // Keystrokes typed into chat, the console or a text box must not toggle a panel.
                if (Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() || TextInput.IsVisible())
                {
                    return;
                }
                if (!Shortcuts.Down(Plugin.DiplomacyKey.Value))
                {
                    return;
                }
                // Another blocking window stops a panel from opening, but a press still reaches an
                // open panel so it can be closed.
                if (!Content.RealmPanel.IsOpen && !Content.DiplomacyPanel.IsOpen && Ui.Blocking())
                {
                    return;
                }
                // With diplomacy on, the key always goes to the diplomacy table, even if realms
                // are on too.
                if (diplomacy)
                {
                    Content.DiplomacyPanel.Toggle();
                    return;
                }
                Content.RealmPanel.Toggle();
            }
            catch (Exception ex)
            {
                // Setting _clientFailed here also stops ClientTick in RealmTick.
                _clientFailed = true;
                Plugin.Log.LogError("The realm window tripped up and closed. Realms still run, and this is only logged once. " + ex);
                Content.RealmPanel.Close();
            }
        }

        /// <summary>
        /// Shared by RealmSides and RealmStruck, so a throw in either one disables both for the
        /// rest of the process.
        /// </summary>
        private static bool _judgeFailed;


        /// <summary>
        /// Judge gets the game's answer by ref and may overwrite it; with realms off the game's
        /// answer stands.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
        private static void RealmSides(Character a, Character b, ref bool __result)
        {
            if (_judgeFailed || Content.Realms.Enabled == null || !Content.Realms.Enabled.Value)
            {
                return;
            }
            try
            {
                Content.Realms.Judge(a, b, ref __result);
            }
            catch (Exception ex)
            {
                _judgeFailed = true;
                Plugin.Log.LogError("Realms could not tell friend from foe and leave it to the factions for this session. " + ex);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Character), "Damage")]
        private static void RealmStruck(Character __instance, HitData hit)
        {
            // Only hits from the local player that deal more than zero damage are reported, so
            // each client reports only its own player's strikes.
            if (_judgeFailed || __instance == null || hit == null || Content.Realms.Enabled == null || !Content.Realms.Enabled.Value || Player.m_localPlayer == null)
            {
                return;
            }
            try
            {
                if (hit.GetAttacker() == Player.m_localPlayer && hit.GetTotalDamage() > 0f)
                {
                    Content.Realms.ReportHit(__instance);
                }
            }
            catch (Exception ex)
            {
                _judgeFailed = true;
                Plugin.Log.LogWarning("Realms could not note a hit, so fights between realms stop counting who struck whom this session. " + ex.Message);
            }
        }

        /// <summary>
        /// In a prefix, returning false skips the original PlaceLocations for that zone. With
        /// styles off, an unplaced location whose prefab counts as styled is skipped. Every other
        /// case, including a missing instance, returns true.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ZoneSystem), "PlaceLocations")]
        private static bool NoStylesWhenOff(ZoneSystem __instance, Vector2s zoneID)
        {
            if (Content.VillageStyles.On || !__instance.m_locationInstances.TryGetValue(zoneID, out ZoneSystem.LocationInstance placed)
                || placed.m_placed || placed.m_location == null)
            {
                return true;
            }
            // A null prefab name is tested as the empty string, so IsStyled never receives null.
            return !Content.VillageStyleMath.IsStyled(placed.m_location.m_prefabName ?? "");
        }
    }
    [HarmonyPatch]
    internal static class RecipeButtonPool
    {
        /// <summary>
        /// Deactivated row objects waiting for reuse; Collect fills the stack and Take drains it.
        /// </summary>
        private static readonly Stack<GameObject> Free = new Stack<GameObject>();
        internal static int Waiting { get { return Free.Count; } }
        /// <summary>
        /// Reused, Made and Repointed only count up. Kept records whether an earlier prefix
        /// cancelled the last UpdateRecipeList.
        /// </summary>
        internal static int Reused;
        internal static int Made;
        internal static bool Kept;
        // Other mods that reuse these buttons too need to be told their buttons are gone.
        internal static int OthersToldToRebuild;
        internal static bool OthersFound { get { return _forgetOthers != null; } }
        /// <summary>
        /// Resolved by name through reflection; if it comes back null, Collect and
        /// PointChosenAtItsRow do nothing.
        /// </summary>
        private static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        /// <summary>
        /// Once set, Collect, Take and PointChosenAtItsRow all stop pooling for the rest of the
        /// process, and every button is instantiated fresh.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// The InterfaceElement property of the row type, cached by Collect and resolved again
        /// whenever the row type differs.
        /// </summary>
        private static PropertyInfo _element;

        /// <summary>
        /// Tell another mod to rebuild instead of reusing, when one is keeping its own copies of
        /// these buttons. Nothing else would notice: this mod gets the copy back before the game
        /// runs, so that one sees the old count, says the list is unchanged, and draws the gone
        /// buttons again. Brivovel Absolute Overhaul is the mod this has to be here for.
        /// </summary>
        [HarmonyPriority(900)]
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static void TellOthersToRebuild()
        {
            // Harmony runs prefixes with higher priority first, so this one at 900 runs before
            // Collect at Priority.Last.
            try
            {
                // The lookup runs only once. A failed lookup leaves _forgetOthers null and is
                // never retried.
                if (!_lookedForOthers)
                {
                    _lookedForOthers = true;
                    // Resolved entirely by reflection: a plugin GUID in the chainloader, then a
                    // type looked up by name in that plugin's assembly; throwOnError false yields
                    // null instead of an exception.
                    Type cache = Chainloader.PluginInfos.TryGetValue("brivovel.astafaraios.BrivovelAbsoluteOverhaul", out PluginInfo p) && p?.Instance != null
                        ? p.Instance.GetType().Assembly.GetType("Brivovel.Features.Interface.InterfacePerformanceCache", false)
                        : null;
                    MethodInfo f = cache != null ? AccessTools.Method(cache, "InvalidateRecipeSignature") : null;
                    // Only a static method with no parameters can be bound as an Action.
                    if (f != null && f.IsStatic && f.GetParameters().Length == 0)
                    {
                        _forgetOthers = (Action)Delegate.CreateDelegate(typeof(Action), f);
                    }
                }
                if (_forgetOthers != null)
                {
                    _forgetOthers();
                    OthersToldToRebuild++;
                }
            }
            catch (Exception ex)
            {
                // Clearing the delegate while _lookedForOthers stays true means later calls skip
                // the other mod for good.
                _forgetOthers = null;
                Plugin.Log.LogWarning("The recipe list could not ask Brivovel's crafting cache to rebuild: " + ex.Message);
            }
        }

        /// <summary>
        /// Running after every other prefix lets __runOriginal show whether one of them cancelled
        /// the original; in that case the list is left untouched and Kept is set.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static void Collect(InventoryGui __instance, bool __runOriginal)
        {
            Kept = !__runOriginal;
            if (Kept || _failed || __instance == null || Available == null)
            {
                return;
            }
            try
            {
                System.Collections.IList list = Available.GetValue(__instance) as System.Collections.IList;
                if (list == null || list.Count == 0)
                {
                    return;
                }
                // The row type is taken from the first element, which is why an empty list returns
                // above.
                Type t = list[0].GetType();
                if (_element == null || _element.DeclaringType != t)
                {
                    _element = AccessTools.Property(t, "InterfaceElement");
                }
                if (_element == null)
                {
                    _failed = true;
                    return; // its shape changed; the reuse stays off and the rebuild goes on
                }
                foreach (object item in list)
                {
                    GameObject go = _element.GetValue(item) as GameObject;
                    if (go == null)
                    {
                        continue;
                    }
                    // Deactivated and stripped of click listeners so that a reused button cannot
                    // fire the previous recipe's handler. It stays under its parent, because Take
                    // matches on that parent.
                    go.SetActive(false);
                    Button b = go.GetComponent<Button>();
                    b?.onClick.RemoveAllListeners();
                    Free.Push(go);
                }
                // The list no longer holds the rows, so the objects can be reached only through
                // Free until Take hands them back.
                list.Clear();
            }
            catch (Exception ex)
            {
                _failed = true;
                Plugin.Log.LogWarning("The recipe list went back to making new buttons each time: " + ex.Message);
            }
        }


        /// <summary>
        /// Replaces only the first call to a generic Instantiate that returns GameObject and takes
        /// a Transform as its second parameter. Take accepts the same two arguments, so the stack
        /// stays as it was.
        /// </summary>
        [HarmonyTranspiler, HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
        private static IEnumerable<CodeInstruction> UseFreeButton(IEnumerable<CodeInstruction> code)
        {
            MethodInfo take = AccessTools.Method(typeof(RecipeButtonPool), "Take");
            bool swapped = false;
            foreach (CodeInstruction ins in code)
            {
                if (!swapped && ins.opcode == OpCodes.Call
                    && ins.operand is MethodInfo m && m.Name == "Instantiate" && m.IsGenericMethod
                    && m.ReturnType == typeof(GameObject) && m.GetParameters().Length == 2
                    && m.GetParameters()[1].ParameterType == typeof(Transform))
                {
                    swapped = true;
                    yield return new CodeInstruction(OpCodes.Call, take);
                    continue;
                }
                yield return ins;
            }
            // Checked only after the whole instruction stream is enumerated. With no match, the IL
            // is returned unchanged and only the warning is added.
            if (!swapped)
            {
                Plugin.Log.LogWarning("The recipe list could not reuse its buttons; Valheim changed how it makes them. It still works as before.");
            }
        }

        /// <summary>
        /// Objects that have been destroyed, or that sit under a different parent, are popped and
        /// dropped from the pool rather than returned. For example, with three pooled rows and the
        /// top one under another panel, that row is discarded and the next one is tried.
        /// </summary>
        internal static GameObject Take(GameObject prefab, Transform parent)
        {
            while (!_failed && Free.Count > 0)
            {
                GameObject go = Free.Pop();
                if (go != null && go.transform.parent == parent)
                {
                    // A reused row goes to the end of its parent's children, as a freshly
                    // instantiated one would, so the rows keep their list order.
                    go.transform.SetAsLastSibling();
                    Reused++;
                    return go;
                }
            }
            Made++;
            return UnityEngine.Object.Instantiate<GameObject>(prefab, parent);
        }

        // SetRecipe takes an index into m_availableRecipes, and the game stores the row itself, not
        // the recipe. The row sets along as the player types. When discovery is off, UpdateRecipeList
        // drops the rows that were never learned, the list shrinks, and Valheim clamps the chosen
        // index with Mathf.Min. The chosen row then names a different recipe, and the panel shows
        // one name with the other's materials. Point the stored row at the same recipe instead.
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "SetRecipe")]
        private static void PointChosenAtItsRow(InventoryGui __instance, int index)
        {
            // Needs _element, which only Collect resolves, so nothing happens before the first
            // pooled rebuild.
            if (_failed || __instance == null || index < 0 || Chosen == null || Available == null || _element == null)
            {
                return;
            }
            try
            {
                System.Collections.IList list = Available.GetValue(__instance) as System.Collections.IList;
                if (list == null || index >= list.Count)
                {
                    return;
                }
                object row = list[index];
                object current = Chosen.GetValue(__instance);
                // The row is repointed only when the stored row and the indexed row share the
                // exact type that _element was resolved for.
                if (row == null || current == null || row.GetType() != current.GetType() || row.GetType() != _element.DeclaringType)
                {
                    return;
                }
                // The rows are compared by their button object. The same object means the same row
                // is already stored; a different one means the stored row is replaced by the one
                // at this index.
                if (_element.GetValue(row) == _element.GetValue(current))
                {
                    return;
                }
                Chosen.SetValue(__instance, row);
                Repointed++;
            }
            catch (Exception ex)
            {
                _failed = true;
                Plugin.Log.LogWarning("The recipe list went back to making new buttons each time: " + ex.Message);
            }
        }
        internal static int Repointed;

        /// <summary>
        /// The stored selected row, read and written through reflection; if it is null,
        /// PointChosenAtItsRow does nothing.
        /// </summary>
        private static readonly FieldInfo Chosen = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");

        private static bool _lookedForOthers;
        private static Action _forgetOthers;
    }

    [HarmonyPatch]
    internal static class RecipeDiscoveryPatches
    {
        // Off, which is the game: the panel never withholds a recipe or checks a material. Standard,
        // which is what BetterCraftingUI put in its place and which this replaces: the panel withholds
        // a recipe that has never been crafted, but checks nothing for one that has. Hard: the panel
        // never makes a material cost less than the full load.
        internal static bool Hard
        {
            get
            {
                // Compared case-insensitively; any other value, and a null entry, gives false.
                return Plugin.RecipeDiscovery != null && string.Equals(Plugin.RecipeDiscovery.Value, "Hard", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Running last lets this postfix see the result left by the other postfixes, and it can
        /// only turn true into false.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        private static void RecipeNeedsAFullLoad(Player __instance, Recipe piece, bool discover, ref bool __result)
        {
            if (!__result || !discover || !Hard || piece == null || piece.m_resources == null)
            {
                return;
            }
            Inventory inventory = __instance.GetInventory();
            if (inventory == null)
            {
                return;
            }
            CraftingStation station = __instance.GetCurrentCraftingStation();
            bool onlyOne = false;
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req == null || req.m_resItem == null || req.m_amount <= 0)
                {
                    continue;
                }
                // At a station, only requirements whose upgrader flag matches the station count;
                // with no station, upgrade-only requirements are skipped. Needed uses the same
                // filter.
                if (station != null && station.m_upgrader != req.m_upgraderResource)
                {
                    continue;
                }
                if (station == null && req.m_upgraderResource)
                {
                    continue;
                }
                // Carried takes the best single quality. With five wood needed and three carried
                // at each of two qualities, best is 3, which is less than 5, so the result is
                // false even though six are carried in total.
                bool met = Carried(inventory, req) >= req.m_amount;
                // For a recipe that needs only one ingredient, any one met is enough. Otherwise
                // the first unmet requirement fails the whole check.
                if (piece.m_requireOnlyOneIngredient)
                {
                    onlyOne |= met;
                }
                else if (!met)
                {
                    __result = false;
                    return;
                }
            }
            // This also covers a one-ingredient recipe where no requirement passes the filters:
            // the result turns false.
            if (piece.m_requireOnlyOneIngredient && !onlyOne)
            {
                __result = false;
            }
        }

        [HarmonyPriority(Priority.Last)]
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static void PieceNeedsAFullLoad(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // Only the exact query the hammer and the recipe tooltips make.
            if (!__result || mode != Player.RequirementMode.IsKnown || !Hard || piece == null || piece.m_resources == null || Content.RuneHearthFree.Waives(__instance, piece, mode))
            {
                return;
            }
            Inventory inventory = __instance.GetInventory();
            if (inventory == null)
            {
                return;
            }
            // Unlike the recipe check, there is no station filter and no one-ingredient rule;
            // every requirement with a positive amount must be carried in full.
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req == null || req.m_resItem == null || req.m_amount <= 0)
                {
                    continue;
                }
                if (Carried(inventory, req) < req.m_amount)
                {
                    __result = false;
                    return;
                }
            }
        }

        /// <summary>
        /// The most of the required item carried at any single quality.
        /// </summary>
        private static int Carried(Inventory inventory, Piece.Requirement req)
        {
            ItemDrop.ItemData.SharedData data = req.m_resItem.m_itemData.m_shared;
            int best = 0;
            // Math.Max keeps at least one pass, at quality 1, when m_maxQuality is zero or below.
            for (int quality = 1; quality <= Math.Max(1, data.m_maxQuality); quality++)
            {
                best = Math.Max(best, inventory.CountItems(data.m_name, quality, true));
            }
            return best;
        }
    }

    [HarmonyPatch]
    internal static class RequirementSlotPatches
    {
        // The slots the game makes, and the most this makes room for.
        private const int GameSlots = 4;
        private const int MostSlots = 8;
        /// <summary>
        /// The selected row is read through reflection, and its Recipe property is taken from
        /// whatever type that field declares.
        /// </summary>
        private static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly PropertyInfo SelectedRecipe = Selected != null ? AccessTools.Property(Selected.FieldType, "Recipe") : null;
        /// <summary>
        /// Anchored positions of the first four slots as the game laid them, captured once for each
        /// InventoryGui.
        /// </summary>
        private static readonly List<Vector2> Spots = new List<Vector2>();
        /// <summary>
        /// _owner is the panel that Spots came from. _scale is the first slot's original scale.
        /// _laid is the slot count last laid out, and -1 forces the next layout.
        /// </summary>
        private static InventoryGui _owner;
        private static Vector3 _scale = Vector3.one;
        private static int _laid = -1;
        private static bool _told;

        // The requirements that take a slot at this quality and station.
        internal static int Needed(Recipe recipe, int quality, CraftingStation station)
        {
            if (recipe == null || recipe.m_resources == null)
            {
                return 0;
            }
            // Uses GetAmount at this quality, so a requirement that costs nothing at this upgrade
            // level takes no slot.
            int count = 0;
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req == null || req.m_resItem == null || req.GetAmount(quality) <= 0)
                {
                    continue;
                }
                if (station != null && station.m_upgrader != req.m_upgraderResource)
                {
                    continue;
                }
                if (station == null && req.m_upgraderResource)
                {
                    continue;
                }
                count++;
            }
            return count;
        }

        // Past the game's four, the slots shrink so that all of them fit the span of the first four.
        internal static float Squeeze(int slots)
        {
            // Eight slots give 3/7, about 0.43, so slot 7 lands at first plus three steps, where
            // the game's fourth slot sits; six slots give 0.6.
            return slots <= GameSlots ? 1f : 3f / (slots - 1);
        }

        private static bool Remember(InventoryGui gui)
        {
            // The same panel with four captured spots is reused without looking again.
            if (_owner == gui && Spots.Count >= GameSlots)
            {
                return true;
            }
            GameObject[] list = gui.m_recipeRequirementList;
            // At least two slots are needed to derive the step between them.
            if (list == null || list.Length < 2)
            {
                return false;
            }
            Spots.Clear();
            for (int i = 0; i < list.Length && i < GameSlots; i++)
            {
                RectTransform rt = list[i] != null ? list[i].transform as RectTransform : null;
                if (rt == null)
                {
                    Spots.Clear();
                    return false;
                }
                Spots.Add(rt.anchoredPosition);
            }
            _scale = list[0].transform.localScale;
            _owner = gui;
            // Resetting _laid makes the next Lay apply in full to a newly remembered panel.
            _laid = -1;
            return Spots.Count >= 2;
        }

        /// <summary>
        /// Never shrinks the array. Clones of the last slot go under the same parent, start
        /// inactive, and are named with their index. The field is replaced with the larger array,
        /// so any reader of m_recipeRequirementList sees every slot.
        /// </summary>
        private static void Grow(InventoryGui gui, int slots)
        {
            GameObject[] list = gui.m_recipeRequirementList;
            if (list.Length >= slots)
            {
                return;
            }
            GameObject model = list[list.Length - 1];
            GameObject[] bigger = new GameObject[slots];
            for (int i = 0; i < slots; i++)
            {
                if (i < list.Length)
                {
                    bigger[i] = list[i];
                    continue;
                }
                GameObject made = UnityEngine.Object.Instantiate(model, model.transform.parent);
                made.name = model.name + "_mp" + i;
                made.SetActive(false);
                bigger[i] = made;
            }
            gui.m_recipeRequirementList = bigger;
        }

        private static void Lay(InventoryGui gui, int slots)
        {
            // The layout is redone only when the slot count changes.
            if (_laid == slots)
            {
                return;
            }
            _laid = slots;
            GameObject[] list = gui.m_recipeRequirementList;
            Vector2 first = Spots[0];
            // The spacing comes from the first two captured spots, so every slot follows the same
            // straight line.
            Vector2 step = Spots[1] - Spots[0];
            float squeeze = Squeeze(slots);
            for (int i = 0; i < list.Length; i++)
            {
                RectTransform rt = list[i] != null ? list[i].transform as RectTransform : null;
                if (rt == null)
                {
                    continue;
                }
                // The game's four slots always stay shown; extra slots show only when this recipe
                // needs them.
                bool shown = i < GameSlots || i < slots;
                if (list[i].activeSelf != shown)
                {
                    list[i].SetActive(shown);
                }
                if (slots <= GameSlots)
                {
                    // Slots beyond the captured spots, left over from a larger recipe and now
                    // hidden, are placed along the same step.
                    rt.anchoredPosition = i < Spots.Count ? Spots[i] : first + step * i;
                    rt.localScale = _scale;
                }
                else
                {
                    // Example with six slots: squeeze 0.6 puts slot 5 at first plus three steps,
                    // and every slot is drawn at 60 percent of the original scale.
                    rt.anchoredPosition = first + step * (i * squeeze);
                    rt.localScale = _scale * squeeze;
                }
            }
        }

        /// <summary>
        /// Runs before SetupRequirementList fills the slots, so the array is already grown and laid
        /// out when the game fills them.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "SetupRequirementList")]
        private static void RoomForEvery(InventoryGui __instance, int quality, Player player)
        {
            if (__instance == null || player == null || Selected == null || SelectedRecipe == null)
            {
                return;
            }
            try
            {
                if (!Remember(__instance))
                {
                    return;
                }
                // Clamped to between four and eight slots: a recipe with two requirements keeps
                // the game's layout of four, and one with ten gets eight.
                int slots = Mathf.Clamp(Needed(SelectedRecipe.GetValue(Selected.GetValue(__instance)) as Recipe, quality, player.GetCurrentCraftingStation()), GameSlots, MostSlots);
                Grow(__instance, slots);
                Lay(__instance, slots);
            }
            catch (Exception ex)
            {
                // The warning is logged only once; later failures stay silent and leave the slots
                // as they are.
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogWarning("Could not make room for every requirement in the crafting panel: " + ex.Message + ". The game's own four slots stay, and it flips through the rest each second.");
                }
            }
        }
    }
}
