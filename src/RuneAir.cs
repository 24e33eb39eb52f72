using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using DeviceBatteries = CysaRa.Content.DeviceBatteryMath;

namespace CysaRa.Content
{
    /// <summary>
    /// Two rune devices that spend battery power.
    ///
    /// Loftbelgr lifts a ship or cart, or a contraption, while its key is
    /// held.
    ///
    /// Eldkoll needs a charge for each strike and spends one when the strike
    /// lands.
    ///
    /// Each recipe is only enabled once the boss it is gated on has been
    /// defeated.
    /// </summary>
    [HarmonyPatch]
    internal static class RuneAir
    {
        // The global keys the recipes are gated on.
        private const string LiftGate = "defeated_dragon";
        /// <summary>
        /// Global key for the Bonemass defeat.
        /// </summary>
        private const string BombGate = "defeated_bonemass";

        internal static Synced<bool> LiftEnabled;
        internal static Synced<bool> BombEnabled;
        internal static ConfigEntry<KeyboardShortcut> LiftKey;

        private static Recipe _liftRecipe;
        private static Recipe _bombRecipe;
        private static float _nextGate;
        private static float _nextBeat;
        private static float _nextWarn;
        private static RuneLoft _holding;
        private static Contraption _holdingBody;

        private static readonly string[] ClothFrom = { "piece_banner01", "dvergrprops_banner", "piece_banner02" };
        /// <summary>
        /// Reads the private Attack.m_character; may be null where the field cannot be resolved,
        /// and BombSpends checks for that.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = SafeAccess.FieldRef<Attack, Humanoid>("m_character");

        internal static bool LiftOn
        {
            // Both devices also need the shared battery feature on.
            get { return DeviceBattery.On && LiftEnabled != null && LiftEnabled.Value; }
        }

        internal static bool BombOn
        {
            get { return DeviceBattery.On && BombEnabled != null && BombEnabled.Value; }
        }

        internal static void Register()
        {
            _liftRecipe = RuneDevices.AddItem("MP_Rune_Loftbelgr", "TrollHide", "rune_loft_name", "rune_loft_desc", 2,
                new[]
                {
                    new RequirementConfig { Item = "TrollHide", Amount = 4 },
                    new RequirementConfig { Item = "LeatherScraps", Amount = 6 },
                    new RequirementConfig { Item = "Silver", Amount = 2 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 2 }
                },
                shared =>
                {
                    // Stack size 1 with no value, so each rune is a single carried item that
                    // cannot be sold.
                    shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    shared.m_maxStackSize = 1;
                    shared.m_weight = 4f;
                    shared.m_value = 0;
                });

            _bombRecipe = Eldkoll.Register(new[]
            {
                new RequirementConfig { Item = "Coal", Amount = 4 },
                new RequirementConfig { Item = "Resin", Amount = 2 },
                new RequirementConfig { Item = "Iron", Amount = 1 }
            }, 2);

            // Sets the recipes' first state at once; Listen keeps them up to date after that.
            Gate();
        }

        /// <summary>
        /// Enables each recipe only while its feature is on and the boss it
        /// is gated on has been defeated.
        /// </summary>
        internal static void Gate()
        {
            if (_liftRecipe != null)
            {
                // Recomputed on every call, so turning the feature off or losing the boss key
                // disables the recipe again.
                _liftRecipe.m_enabled = LiftOn && BossGates.Beaten(LiftGate);
            }

            if (_bombRecipe != null)
            {
                _bombRecipe.m_enabled = BombOn && BossGates.Beaten(BombGate);
            }
        }

        /// <summary>
        /// The banner cloth used for the Loftbelgr look, taken once from the
        /// first of the banner prefabs that has a usable renderer. A skinned
        /// renderer wins; otherwise the plain mesh with the largest area, with
        /// meshes named like cloth, banner or flag strongly preferred.
        /// </summary>
        internal static bool Cloth(out Mesh mesh, out Material[] mats, out Quaternion turn, out Vector3 scale)
        {
            // The lookup runs only once; if no banner prefab gives a mesh, the look stays empty
            // for the rest of the session and the warning below is written once.
            if (!_clothLooked && ZNetScene.instance != null)
            {
                _clothLooked = true;
                var tried = new System.Collections.Generic.List<string>();

                foreach (var name in ClothFrom)
                {
                    var prefab = ZNetScene.instance.GetPrefab(name);
                    if (prefab == null)
                    {
                        tried.Add(name + " missing");
                        continue;
                    }

                    var skinned = 0;
                    var plain = 0;

                    Renderer pick = null;
                    Mesh pickMesh = null;

                    foreach (var smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (smr == null || smr.sharedMesh == null)
                        {
                            continue;
                        }

                        // The first skinned renderer found is kept; after that, plain meshes are
                        // counted but not chosen.
                        skinned++;
                        if (pick == null)
                        {
                            pick = smr;
                            pickMesh = smr.sharedMesh;
                        }
                    }

                    var biggest = 0f;
                    foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                    {
                        var mr = mf != null ? mf.GetComponent<MeshRenderer>() : null;
                        if (mf == null || mf.sharedMesh == null || mr == null)
                        {
                            continue;
                        }

                        plain++;

                        if (pick is SkinnedMeshRenderer)
                        {
                            continue;
                        }

                        var size = Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale);
                        // Sum of the three face areas of the bounding box, e.g. a 2x3x0.1 mesh
                        // gives 6 + 0.3 + 0.2 = 6.5.
                        var area = size.x * size.y + size.y * size.z + size.x * size.z;

                        // A mesh named like cloth wins over a larger one
                        // that is not; area decides the rest.
                        var named = mf.name.ToLowerInvariant();
                        if (named.Contains("cloth") || named.Contains("banner") || named.Contains("flag"))
                        {
                            // Times 100, so a cloth-named 1 m² mesh (100) beats an unnamed 50 m²
                            // one.
                            area *= 100f;
                        }

                        // A tie keeps the first mesh found.
                        if (area <= biggest)
                        {
                            continue;
                        }

                        biggest = area;
                        pick = mr;
                        pickMesh = mf.sharedMesh;
                    }

                    tried.Add(name + ": " + skinned + " skinned, " + plain + " plain");

                    if (pick == null || pickMesh == null)
                    {
                        continue;
                    }

                    _clothMesh = pickMesh;
                    _clothMats = pick.sharedMaterials;
                    // The renderer's rotation and scale relative to the
                    // prefab root.
                    _clothTurn = Quaternion.Inverse(prefab.transform.rotation) * pick.transform.rotation;
                    var worldScale = pick.transform.lossyScale;
                    var rootScale = prefab.transform.lossyScale;
                    // Each axis is divided apart, so a scale of 2 on an object whose root has
                    // scale 4 gives 0.5.
                    _clothScale = new Vector3(
                        Divide(worldScale.x, rootScale.x),
                        Divide(worldScale.y, rootScale.y),
                        Divide(worldScale.z, rootScale.z));
                    Plugin.Log.LogInfo("Rune devices took the Loftbelgr look from " + name + " ("
                        + (pick is SkinnedMeshRenderer ? "skinned " : "plain ") + pick.name + ").");
                    break;
                }

                if (_clothMesh == null)
                {
                    Plugin.Log.LogWarning("Rune devices found no banner cloth for the Loftbelgr look, so it is left out. Looked at "
                        + string.Join("; ", tried.ToArray()) + ". Said once.");
                }
            }

            mesh = _clothMesh;
            mats = _clothMats;
            turn = _clothTurn;
            scale = _clothScale;
            return mesh != null && mats != null;
        }

        private static float Divide(float a, float b)
        {
            // A root scale near zero would give a huge or infinite value; in that case the world
            // scale is kept as it is.
            return Mathf.Abs(b) < 0.0001f ? a : a / b;
        }

        private static bool _clothLooked;
        private static Mesh _clothMesh;
        private static Material[] _clothMats;
        private static Quaternion _clothTurn = Quaternion.identity;
        private static Vector3 _clothScale = Vector3.one;

        /// <summary>
        /// The battery in the player's inventory that RuneAirMath.Pick
        /// chooses for a spend of 10 units, or null if none will do.
        /// </summary>
        internal static ItemDrop.ItemData BestBattery(Player player)
        {
            if (player == null)
            {
                return null;
            }

            var chosen = new System.Collections.Generic.List<ItemDrop.ItemData>();
            // Every inventory item that DeviceBattery sees as some kind of battery is a candidate;
            // Pick chooses among them by stored units.
            foreach (var item in player.GetInventory().GetAllItems())
            {
                if (DeviceBattery.KindOf(item) != DeviceBatteries.None)
                {
                    chosen.Add(item);
                }
            }

            var units = new float[chosen.Count];
            for (var i = 0; i < chosen.Count; i++)
            {
                units[i] = DeviceBattery.Units(chosen[i]);
            }

            var need = 10f;
            var best = RuneAirMath.Pick(units, need);
            // Pick returns an index into units, which matches chosen one to one; below zero means
            // no battery has enough.
            return best < 0 ? null : chosen[best];
        }

        private static void Warn(Player player, string key)
        {
            // At most one warning every 1.5 s, shared by all warning keys.
            if (player == null || Time.time < _nextWarn)
            {
                return;
            }
            _nextWarn = Time.time + 1.5f;
            player.Message(MessageHud.MessageType.Center, Loc.T(key, new object[] { 10 }), 0, null);
        }

        /// <summary>
        /// The lift key for the local player. Pressing it starts lifting the
        /// rune-fitted ship or cart, or else a contraption, the player is on;
        /// holding it repeats the request every quarter second, and letting
        /// go drops the hull again. The recipe gates are refreshed every two
        /// seconds here as well.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Listen(Player __instance)
        {
            // Only the local player drives input, and the gates are refreshed only from that
            // player's Update.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            if (Time.time >= _nextGate)
            {
                _nextGate = Time.time + 2f;
                Gate();
            }

            // Once any condition fails (key released, feature off, player busy), a ship or cart
            // being held is told to drop; a contraption is only let go.
            if (!(RuneDevices.On && LiftOn && RuneDevices.KeySet(LiftKey) && RuneDevices.Free(__instance) && Shortcuts.Held(LiftKey.Value)))
            {
                if (_holding != null)
                {
                    _holding.AskDrop();
                    _holding = null;
                }
                _holdingBody = null;
                return;
            }

            // While holding, a press does not pick a new target; the ship or cart already held
            // keeps the lift.
            if (_holding == null && _holdingBody == null)
            {
                // The first lift only starts on the key press itself.
                if (!Shortcuts.Down(LiftKey.Value))
                {
                    return;
                }

                // A rune-fitted ship or cart comes before a contraption.
                var loft = RuneLoft.For(__instance);
                if (loft != null)
                {
                    _holding = loft;
                    _nextBeat = Time.time + 0.25f;
                    // True marks the first request; the repeats below pass false.
                    loft.AskLift(true);
                    return;
                }

                var body = Contraptions.On ? Contraption.For(__instance) : null;
                if (body == null)
                {
                    __instance.Message(MessageHud.MessageType.Center, Loc.T("rune_loft_none"), 0, null);
                    return;
                }

                _holdingBody = body;
                _nextBeat = Time.time + 0.25f;
                body.AskLift(true);
                return;
            }

            // Repeated every 0.25 s; the target is not re-picked while the key is held.
            if (Time.time >= _nextBeat)
            {
                _nextBeat = Time.time + 0.25f;
                if (_holding != null)
                {
                    _holding.AskLift(false);
                }
                else if (_holdingBody != null)
                {
                    _holdingBody.AskLift(false);
                }
            }
        }

        /// <summary>
        /// Adds the lift device to every networked ship when it wakes.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "Awake")]
        private static void FitShip(Ship __instance)
        {
            if (__instance == null || __instance.GetComponent<RuneLoft>() != null)
            {
                return;
            }

            var view = __instance.GetComponent<ZNetView>();
            // Ships without a ZDO are not networked, so they get no device.
            if (view == null || view.GetZDO() == null)
            {
                return;
            }

            __instance.gameObject.AddComponent<RuneLoft>().Setup(__instance, null);
        }

        /// <summary>
        /// The cart counterpart. The mod's own MP_Cart_ prefabs are skipped.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Vagon), "Awake")]
        private static void FitCart(Vagon __instance)
        {
            if (__instance == null || __instance.GetComponent<RuneLoft>() != null)
            {
                return;
            }
            // The mod's own carts are skipped.
            if (__instance.name.StartsWith("MP_Cart_"))
            {
                return;
            }

            var view = __instance.GetComponent<ZNetView>();
            // Only networked carts with a rigidbody get the device.
            if (view == null || view.GetZDO() == null || __instance.GetComponent<Rigidbody>() == null)
            {
                return;
            }

            __instance.gameObject.AddComponent<RuneLoft>().Setup(null, __instance);
        }

        /// <summary>
        /// Using the Loftbelgr rune on a ship's helm fits it to that ship.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ShipControlls), "UseItem")]
        private static void UseOnHelm(ShipControlls __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Runs only when the game did not already use the item, so normal helm use is left as
            // it is.
            if (__result || !RuneDevices.On || __instance == null || __instance.m_ship == null)
            {
                return;
            }
            if (!RuneDevices.Is(item, "MP_Rune_Loftbelgr"))
            {
                return;
            }

            var player = user as Player;
            var loft = __instance.m_ship.GetComponent<RuneLoft>();
            if (player != null && player == Player.m_localPlayer && loft != null)
            {
                // Fitting is asked only by the local player, and only where the ship already
                // carries a RuneLoft component.
                __result = loft.AskFit(player, item);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Vagon), "UseItem")]
        private static void UseOnCart(Vagon __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (__result || !RuneDevices.On || __instance == null || !RuneDevices.Is(item, "MP_Rune_Loftbelgr"))
            {
                return;
            }

            var player = user as Player;
            var loft = __instance.GetComponent<RuneLoft>();
            if (player != null && player == Player.m_localPlayer && loft != null)
            {
                __result = loft.AskFit(player, item);
            }
        }

        /// <summary>
        /// The device state appended to the existing hover, on the ship's helm
        /// and on the cart.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
        private static void HoverHelm(ShipControlls __instance, ref string __result)
        {
            // Nothing is added to an empty hover, and only while the lift feature is on.
            if (!LiftOn || __instance == null || __instance.m_ship == null || string.IsNullOrEmpty(__result))
            {
                return;
            }

            var loft = __instance.m_ship.GetComponent<RuneLoft>();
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

            var loft = __instance.GetComponent<RuneLoft>();
            if (loft != null)
            {
                __result += loft.HoverLines();
            }
        }

        /// <summary>
        /// An Eldkoll swing is not started at all when the feature is off or
        /// the player has no battery to pay for it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static bool BombNeedsPower(Humanoid __instance, ref bool __result)
        {
            var weapon = __instance != null ? __instance.GetCurrentWeapon() : null;
            if (!RuneDevices.Is(weapon, "MP_Rune_Eldkoll"))
            {
                return true;
            }

            var player = __instance as Player;
            // Other characters swinging Eldkoll get no attack at all; the battery check is
            // local-player only.
            if (player == null || player != Player.m_localPlayer)
            {
                __result = false;
                return false;
            }

            string warning = null;
            // A swing is refused when the feature is off as well as when no battery can pay, each
            // with its own warning.
            if (!RuneDevices.On || !BombOn)
            {
                warning = "rune_bomb_off";
            }
            else if (BestBattery(player) == null)
            {
                warning = "rune_bomb_power";
            }

            if (warning == null)
            {
                return true;
            }

            Warn(player, warning);
            __result = false;
            return false;
        }

        /// <summary>
        /// Each Eldkoll strike spends 10 units from the best battery before it
        /// triggers, and shows what is left. Strikes by anyone but the local
        /// player, or without the power to pay, do not trigger.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static bool BombSpends(Attack __instance)
        {
            var weapon = __instance != null ? __instance.GetWeapon() : null;
            if (!RuneDevices.Is(weapon, "MP_Rune_Eldkoll"))
            {
                return true;
            }

            // The attacker, read from Attack.m_character.
            var user = AttackOwner != null ? AttackOwner(__instance) : null;
            var player = user as Player;
            // A strike by anyone but the local player never triggers, so only the local player's
            // battery pays.
            if (player == null || player != Player.m_localPlayer
                || !RuneDevices.On || !BombOn)
            {
                return false;
            }

            var battery = BestBattery(player);
            float left;
            // The spend is checked again at the moment the strike lands, since the battery may
            // have changed since the swing began.
            if (battery == null || !DeviceBatteryMath.Spend(DeviceBattery.Units(battery), 10f, out left))
            {
                Warn(player, "rune_bomb_power");
                return false;
            }

            // Spend gives the units left, which are written back to that battery before the strike
            // goes on.
            DeviceBattery.SetUnits(battery, left);
            player.Message(MessageHud.MessageType.TopLeft,
                Loc.T("rune_bomb_lit", new object[] { DeviceBatteryMath.Shown(left) }), 0, null);

            return true;
        }

        /// <summary>
        /// The Eldkoll blast skips whatever Eldkoll.Spared says to spare.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Aoe), "ShouldHit")]
        private static void SpareFromBomb(Aoe __instance, Collider collider, ref bool __result)
        {
            // Only the Eldkoll blast is touched, and only hits the game had already allowed; it
            // can turn a hit off, never on.
            if (!__result || __instance == null || collider == null || __instance.m_name != "MP_Rune_Eldkoll_blast")
            {
                return;
            }

            var hit = Projectile.FindHitObject(collider);
            if (Eldkoll.Spared(hit))
            {
                __result = false;
            }
        }
    }
}
