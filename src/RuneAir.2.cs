/*
 * Registers a lift rune item and a bomb recipe, and keeps each recipe craftable only while the
 * battery system, its own switch and its boss key allow. A postfix on the local player's Update
 * re-checks those gates every two seconds and turns the lift key into requests. A press picks a
 * fitted loft or a contraption, holding repeats the request each beat, and letting go asks a loft
 * to drop. Ship and cart Awake postfixes attach a RuneLoft, using the rune on a helm or cart fits
 * it, and hover text gains the loft's lines. The bomb is refused at StartAttack unless a battery
 * can pay, and it is charged at OnAttackTrigger. All state is static and shared by these patches:
 * the current lift target, three Time.time deadlines and the cached cloth look.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace CysaRa.Content
{
    /*
     * Loftbelgr and the bomb.
     *
     * Loftbelgr is a rune fitted to a ship or a cart, which then lifts while
     * the lift key is held. The bomb spends battery charge each time it is
     * thrown.
     */
    [HarmonyPatch]
    internal static class RuneAir
    {
        /// <summary>
        /// Read only through LiftOn and BombOn, which treat a missing switch as off.
        /// </summary>
        internal static Synced<bool> LiftEnabled;
        internal static Synced<bool> BombEnabled;
        internal static ConfigEntry<KeyboardShortcut> LiftKey;

        // The boss keys that unlock the two recipes.
        private const string LiftGate = "defeated_dragon";
        private const string BombGate = "defeated_bonemass";

        /// <summary>
        /// Kept so Gate can flip m_enabled later; they stay null until Register runs, and Gate
        /// skips a null recipe.
        /// </summary>
        private static Recipe _liftRecipe;
        private static Recipe _bombRecipe;
        /// <summary>
        /// These are Time.time deadlines: the gate re-check every 2 s, the lift request every Beat
        /// (0.25 s), and warnings at most once per 1.5 s.
        /// </summary>
        private static float _nextGate;
        private static float _nextBeat;
        private static float _nextWarn;
        /// <summary>
        /// Listen sets at most one of these at a time: _holding for a fitted ship or cart,
        /// _holdingBody for a contraption. When both are null, no lift is running.
        /// </summary>
        private static RuneLoft _holding;
        private static Contraption _holdingBody;

        internal static bool LiftOn
        {
            get { return DeviceBattery.On && LiftEnabled != null && LiftEnabled.Value; }
        }

        internal static bool BombOn
        {
            get { return DeviceBattery.On && BombEnabled != null && BombEnabled.Value; }
        }

        /// <summary>
        /// Gate is applied at once, so neither recipe is craftable before its switch and boss key
        /// allow it.
        /// </summary>
        internal static void Register()
        {
            _liftRecipe = RuneDevices.AddItem(
                "MP_Rune_Loftbelgr", "TrollHide", "rune_loft_name", "rune_loft_desc",
                2,
                new[]
                {
                    new RequirementConfig { Item = "TrollHide", Amount = 4 },
                    new RequirementConfig { Item = "LeatherScraps", Amount = 6 },
                    new RequirementConfig { Item = "Silver", Amount = 2 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 2 }
                },
                shared =>
                {
                    shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    shared.m_maxStackSize = 1;
                    shared.m_weight = 4f;
                    shared.m_value = 0;
                }
            );
            _bombRecipe = Eldkoll.Register(
                new[]
                {
                    new RequirementConfig { Item = "Coal", Amount = 4 },
                    new RequirementConfig { Item = "Resin", Amount = 2 },
                    new RequirementConfig { Item = "Iron", Amount = 1 }
                },
                2
            );
            Gate();
        }

        /// <summary>
        /// Listen calls this every two seconds, so a changed switch or a newly beaten boss takes
        /// effect during play; each recipe needs both its switch and its boss key.
        /// </summary>
        internal static void Gate()
        {
            if (_liftRecipe != null)
            {
                _liftRecipe.m_enabled = LiftOn && BossGates.Beaten(LiftGate);
            }

            if (_bombRecipe != null)
            {
                _bombRecipe.m_enabled = BombOn && BossGates.Beaten(BombGate);
            }
        }

        // The Loftbelgr look is taken once from a banner prefab. A skinned
        // mesh is preferred; otherwise the largest plain mesh wins, weighted
        // heavily when its name mentions cloth, banner or flag. Which one was
        // used, or that none was found, is said to the log once.
        private static Mesh _clothMesh;
        private static Material[] _clothMats;
        /// <summary>
        /// These stay at identity and one when no cloth is found, so the out values remain neutral.
        /// </summary>
        private static Quaternion _clothTurn = Quaternion.identity;
        private static Vector3 _clothScale = Vector3.one;
        /// <summary>
        /// This is set before the search starts, so a failed search is never repeated; the search
        /// itself waits until ZNetScene.instance exists.
        /// </summary>
        private static bool _clothLooked;

        /// <summary>
        /// The ids are tried in this order, and the first prefab that yields a mesh wins.
        /// </summary>
        private static readonly string[] ClothFrom =
            { "piece_banner01", "dvergrprops_banner", "piece_banner02" };

        /// <summary>
        /// Returns the cached look through the out values, and true only when both a mesh and
        /// materials are cached; after the one search, calls just read the cache.
        /// </summary>
        internal static bool Cloth(out Mesh mesh, out Material[] mats, out Quaternion turn, out Vector3 scale)
        {
            if (!_clothLooked && ZNetScene.instance != null)
            {
                _clothLooked = true;
                // This collects one summary per prefab, used only in the warning below.
                var seen = new List<string>();
                foreach (string id in ClothFrom)
                {
                    GameObject banner = ZNetScene.instance.GetPrefab(id);
                    if (banner == null)
                    {
                        seen.Add(id + " missing");
                        continue;
                    }

                    int skinned = 0;
                    int drawn = 0;
                    Renderer bestRenderer = null;
                    Mesh bestMesh = null;

                    // Only the first skinned renderer with a mesh is taken; the others are just
                    // counted for the log.
                    foreach (SkinnedMeshRenderer mine in banner.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (mine == null || mine.sharedMesh == null)
                        {
                            continue;
                        }

                        skinned++;
                        if (bestRenderer == null)
                        {
                            bestRenderer = mine;
                            bestMesh = mine.sharedMesh;
                        }
                    }

                    float best = 0f;
                    foreach (MeshFilter filter in banner.GetComponentsInChildren<MeshFilter>(true))
                    {
                        MeshRenderer showing = filter == null ? null : filter.GetComponent<MeshRenderer>();
                        if (filter == null || filter.sharedMesh == null || showing == null)
                        {
                            continue;
                        }

                        drawn++;
                        // Once a skinned renderer has been chosen, plain meshes are still counted
                        // but never compared against it.
                        if (bestRenderer is SkinnedMeshRenderer)
                        {
                            continue;
                        }

                        // The score adds three face areas of the world-scaled bounds; for example
                        // a 2 by 3 by 0.1 box gives 6 + 0.3 + 0.2 = 6.5.
                        Vector3 size = Vector3.Scale(filter.sharedMesh.bounds.size, filter.transform.lossyScale);
                        float area = size.x * size.y + size.y * size.z + size.x * size.z;
                        string named = filter.name.ToLowerInvariant();
                        // A matching name multiplies the score by 100, so a cloth scoring 0.2 (20
                        // after weighting) beats an unnamed mesh scoring 19.
                        if (named.Contains("cloth") || named.Contains("banner") || named.Contains("flag"))
                        {
                            area *= 100f;
                        }

                        if (area > best)
                        {
                            best = area;
                            bestRenderer = showing;
                            bestMesh = filter.sharedMesh;
                        }
                    }

                    seen.Add(id + ": " + skinned + " skinned, " + drawn + " plain");
                    // A prefab with no usable renderer falls through to the next id.
                    if (bestRenderer == null || bestMesh == null)
                    {
                        continue;
                    }

                    _clothMesh = bestMesh;
                    _clothMats = bestRenderer.sharedMaterials;
                    // Rotation and scale are stored relative to the banner's root rather than in
                    // world terms.
                    _clothTurn = Quaternion.Inverse(banner.transform.rotation) * bestRenderer.transform.rotation;
                    Vector3 ours = bestRenderer.transform.lossyScale;
                    Vector3 theirs = banner.transform.lossyScale;
                    // Each axis of the renderer's scale is divided by the root's through Divide;
                    // for example a child at 2 under a root at 0.5 gives 4.
                    _clothScale = new Vector3(Divide(ours.x, theirs.x), Divide(ours.y, theirs.y), Divide(ours.z, theirs.z));
                    Plugin.Log.LogInfo(
                        "Rune devices took the Loftbelgr look from " + id + " ("
                        + (bestRenderer is SkinnedMeshRenderer ? "skinned " : "plain ")
                        + bestRenderer.name + ").");
                    break;
                }

                // Because _clothLooked is already true, this warning can appear only once.
                if (_clothMesh == null)
                {
                    Plugin.Log.LogWarning(
                        "Rune devices found no banner cloth for the Loftbelgr look, so it is left out. Looked at "
                        + string.Join("; ", seen.ToArray()) + ". Said once.");
                }
            }

            mesh = _clothMesh;
            mats = _clothMats;
            turn = _clothTurn;
            scale = _clothScale;
            return _clothMesh != null && mats != null;
        }

        /// <summary>
        /// When the divisor is below 0.0001 in size, the numerator is returned unchanged; Divide(2,
        /// 0) is 2, while Divide(2, 0.5) is 4.
        /// </summary>
        private static float Divide(float a, float b)
        {
            return Mathf.Abs(b) < 0.0001f ? a : a / b;
        }

        // ---- firing it -------------------------------------------------

        // The fullest battery in the inventory that can pay for a bomb.
        internal static ItemDrop.ItemData BestBattery(Player player)
        {
            if (player == null)
            {
                return null;
            }

            // Any item whose battery kind is not zero is a candidate.
            var pool = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (DeviceBattery.KindOf(item) != 0)
                {
                    pool.Add(item);
                }
            }

            float[] units = new float[pool.Count];
            for (int i = 0; i < pool.Count; i++)
            {
                units[i] = DeviceBattery.Units(pool[i]);
            }

            // The cost of 10 matches RuneAirMath.BombCost; units was filled in the same order as
            // pool, so the index maps straight back, and -1 means no battery can pay.
            int pick = RuneAirMath.Pick(units, 10f);
            return pick < 0 ? null : pool[pick];
        }

        private static void Warn(Player player, string key)
        {
            // Messages are throttled across all keys together; a warning inside the 1.5 s window
            // is dropped, not queued.
            if (player == null || Time.time < _nextWarn)
            {
                return;
            }

            _nextWarn = Time.time + 1.5f;
            player.Message(MessageHud.MessageType.Center, Loc.T(key, 10));
        }

        // ---- the lift --------------------------------------------------

        // Pressing the lift key starts lifting the fitted ship or cart nearby,
        // or the contraption the player is on; holding it keeps asking on each
        // beat, and letting go drops it.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Listen(Player __instance)
        {
            // Player.Update runs for every player, but only the local one drives the gates and the
            // key.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            if (Time.time >= _nextGate)
            {
                _nextGate = Time.time + 2f;
                Gate();
            }

            // When any of these checks fails, it counts as a release, so switching the lift off
            // mid-hold drops the current target.
            bool free = RuneDevices.On && LiftOn && RuneDevices.KeySet(LiftKey) && RuneDevices.Free(__instance);
            bool held = free && Shortcuts.Held(LiftKey.Value);

            if (!held)
            {
                if (_holding != null)
                {
                    _holding.AskDrop();
                    _holding = null;
                }

                // A contraption target is only cleared here, without a drop request, unlike a
                // loft.
                _holdingBody = null;

                return;
            }

            if (_holding == null && _holdingBody == null)
            {
                // A new lift starts only when Shortcuts.Down reports the key; while the key is
                // merely held with no target, nothing starts.
                if (!Shortcuts.Down(LiftKey.Value))
                {
                    return;
                }

                // A fitted loft is tried first; a contraption is looked for only when none is
                // found and Contraptions is on.
                RuneLoft fitted = RuneLoft.For(__instance);
                if (fitted == null)
                {
                    Contraption body = Contraptions.On ? Contraption.For(__instance) : null;
                    if (body == null)
                    {
                        __instance.Message(MessageHud.MessageType.Center, Loc.T("rune_loft_none"));
                        return;
                    }

                    _holdingBody = body;
                    _nextBeat = Time.time + RuneAirMath.Beat;
                    // The first request of a hold passes true, and the repeats on each beat pass
                    // false.
                    body.AskLift(true);
                    return;
                }

                _holding = fitted;
                _nextBeat = Time.time + RuneAirMath.Beat;
                fitted.AskLift(true);
            }
            else if (Time.time >= _nextBeat)
            {
                // With frame timing, a one-second hold sends the first request plus three or four
                // repeats.
                _nextBeat = Time.time + RuneAirMath.Beat;
                if (_holding != null)
                {
                    _holding.AskLift(false);
                }
                else
                {
                    _holdingBody.AskLift(false);
                }
            }
        }

        // ---- fitting ---------------------------------------------------

        // Every networked ship and cart gets a loft component, which stays idle
        // until the rune is fitted.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "Awake")]
        private static void FitShip(Ship __instance)
        {
            // Objects that already carry a loft are skipped, so no duplicate is added.
            if (__instance == null || __instance.GetComponent<RuneLoft>() != null)
            {
                return;
            }

            ZNetView net = __instance.GetComponent<ZNetView>();
            // Only an instance with a ZNetView and a live ZDO gets a loft.
            if (net == null || net.GetZDO() == null)
            {
                return;
            }

            // Setup receives either the ship or the cart, with the other left null.
            __instance.gameObject.AddComponent<RuneLoft>().Setup(__instance, null);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Vagon), "Awake")]
        private static void FitCart(Vagon __instance)
        {
            if (__instance == null || __instance.GetComponent<RuneLoft>() != null)
            {
                return;
            }

            // The mod's own carts are left alone.
            if (__instance.name.StartsWith("MP_Cart_"))
            {
                return;
            }

            ZNetView net = __instance.GetComponent<ZNetView>();
            // A cart also needs a Rigidbody before it gets a loft.
            if (net == null || net.GetZDO() == null || __instance.GetComponent<Rigidbody>() == null)
            {
                return;
            }

            __instance.gameObject.AddComponent<RuneLoft>().Setup(null, __instance);
        }

        // Using the rune on a ship's helm or on a cart fits it there.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ShipControlls), "UseItem")]
        private static void UseOnHelm(ShipControlls __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // This acts only when the game's own UseItem declined and the item is the lift rune;
            // the local player's use then reports whatever AskFit returns.
            if (__result || !RuneDevices.On || __instance == null || __instance.m_ship == null ||
                !RuneDevices.Is(item, RuneAirMath.LiftItem))
            {
                return;
            }

            Player player = user as Player;
            RuneLoft loft = __instance.m_ship.GetComponent<RuneLoft>();
            if (player != null && player == Player.m_localPlayer && loft != null)
            {
                __result = loft.AskFit(player, item);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Vagon), "UseItem")]
        private static void UseOnCart(Vagon __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // This works like the helm case, except that the loft sits on the cart itself.
            if (__result || !RuneDevices.On || __instance == null || !RuneDevices.Is(item, RuneAirMath.LiftItem))
            {
                return;
            }

            Player player = user as Player;
            RuneLoft loft = __instance.GetComponent<RuneLoft>();
            if (player != null && player == Player.m_localPlayer && loft != null)
            {
                __result = loft.AskFit(player, item);
            }
        }

        // The loft's own lines are added to the hover text.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
        private static void HoverHelm(ShipControlls __instance, ref string __result)
        {
            // Nothing is appended when the game produced no hover text.
            if (!LiftOn || __instance == null || __instance.m_ship == null || string.IsNullOrEmpty(__result))
            {
                return;
            }

            RuneLoft loft = __instance.m_ship.GetComponent<RuneLoft>();
            if (loft != null)
            {
                __result += loft.HoverLines();
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Vagon), "GetHoverText")]
        private static void HoverCart(Vagon __instance, ref string __result)
        {
            if (!LiftOn || __instance == null || string.IsNullOrEmpty(__result))
            {
                return;
            }

            RuneLoft loft = __instance.GetComponent<RuneLoft>();
            if (loft != null)
            {
                __result += loft.HoverLines();
            }
        }

        // ---- the bomb --------------------------------------------------

        // Only the local player may start a bomb attack, and only while the
        // bomb is on and a battery can pay for it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static bool BombNeedsPower(Humanoid __instance, ref bool __result)
        {
            // Any other weapon passes through, and returning true runs the original StartAttack.
            if (!RuneDevices.Is(__instance != null ? __instance.GetCurrentWeapon() : null, RuneAirMath.BombItem))
            {
                return true;
            }

            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                // Returning false skips the original, and __result false reports no attack, so a
                // remote player or non-player holding the bomb cannot start one.
                __result = false;
                return false;
            }

            string why = null;
            // A disabled bomb is reported before a lack of power.
            if (!RuneDevices.On || !BombOn)
            {
                why = "rune_bomb_off";
            }
            else if (BestBattery(player) == null)
            {
                why = "rune_bomb_power";
            }

            if (why == null)
            {
                return true;
            }

            Warn(player, why);
            __result = false;
            return false;
        }

        // The charge is spent when the attack triggers; without it the throw
        // does not happen.
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            SafeAccess.FieldRef<Attack, Humanoid>("m_character");

        /// <summary>
        /// Switches and charge are checked again at the trigger, and only the fullest payable
        /// battery is charged.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static bool BombSpends(Attack __instance)
        {
            if (!RuneDevices.Is(__instance != null ? __instance.GetWeapon() : null, RuneAirMath.BombItem))
            {
                return true;
            }

            // If AttackOwner is null, no player is found and the throw is cancelled.
            Player player = AttackOwner != null ? AttackOwner(__instance) as Player : null;
            if (player == null || player != Player.m_localPlayer || !RuneDevices.On || !BombOn)
            {
                return false;
            }

            ItemDrop.ItemData cell = BestBattery(player);
            float left;
            // The cell is written only after Spend succeeds, using the remaining units it returns.
            if (cell == null || !DeviceBatteryMath.Spend(DeviceBattery.Units(cell), RuneAirMath.BombCost, out left))
            {
                Warn(player, "rune_bomb_power");
                return false;
            }

            DeviceBattery.SetUnits(cell, left);
            player.Message(MessageHud.MessageType.TopLeft,
                Loc.T("rune_bomb_lit", DeviceBatteryMath.Shown(left)));
            return true;
        }

        // The blast leaves alone whatever the bomb spares.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Aoe), "ShouldHit")]
        private static void SpareFromBomb(Aoe __instance, Collider collider, ref bool __result)
        {
            // This only narrows hits the game already accepted, and only for the blast named
            // BombBlast.
            if (!__result || __instance == null || collider == null ||
                __instance.m_name != RuneAirMath.BombBlast)
            {
                return;
            }

            // The collider is resolved to its hit object before Eldkoll decides.
            if (Eldkoll.Spared(Projectile.FindHitObject(collider)))
            {
                __result = false;
            }
        }
    }
}
