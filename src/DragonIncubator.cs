/*
 * Turns a cloned floor brazier into a buildable dragon egg incubator and takes over its fire's
 * item use, interaction and hover text. Register builds the piece once: it retunes the Fireplace,
 * strips its smoke, caps its lights, and adds a slab, a pillar with a solid box, and figure, egg
 * and nest anchors. It then keeps the piece's enabled flag in step with the synced Enabled
 * setting. Three Harmony prefixes on Fireplace act only when the fireplace carries a
 * DragonIncubatorSpot: held eggs go to the spot's Lay, accepted fuels go to Feed, and the hover
 * text comes from Status. The egg name, warmth and fuel are read from the spot's networked ZDO.
 */
using System;
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A buildable incubator cloned from the floor brazier. Its fire burns wood, and a dragon egg can be
    /// laid in it.
    /// </summary>
    [HarmonyPatch]
    internal static class DragonIncubator
    {
        internal const string PrefabName = "MP_DragonIncubator";
        internal const string Rpc = "MP_IncubatorEgg";
        /// <summary>
        /// Key into an item's m_customData, holding warmth in seconds as an invariant-culture float
        /// that WarmOf parses; WarmHash below hashes the same string for the ZDO.
        /// </summary>
        internal const string WarmData = "MP_incub_warm";
        internal const string EggAnchor = "MP_IncubatorEggSpot";
        internal const string FigureAnchor = "MP_IncubatorFigureSpot";
        internal const string NestName = "MP_IncubatorNest";

        internal const int OpLay = 1;
        internal const int OpTake = 2;

        internal const float EggWide = 0.34f;
        internal const float FigureWide = 0.62f;

        /// <summary>
        /// Used as the upper clamp on the pillar height in Dress.
        /// </summary>
        internal const float HatchAhead = 1.4f;

        private const string BaseFire = "piece_brazierfloor01";

        /// <summary>An open slab to stand the fire on.</summary>
        private const string Slab = "stone_floor_2x2";

        /// <summary>
        /// Null until bound; On treats a null setting as off.
        /// </summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Set only when AddPiece succeeds, so Apply does nothing if registration failed.
        /// </summary>
        private static Piece _piece;
        private static bool _registered;

        /// <summary>
        /// Tried in order; the first prop that Place manages to build becomes the pillar.
        /// </summary>
        private static readonly string[] Pillars = new[] { "stone_pillar", "stone_wall_1x1" };

        /// <summary>
        /// Stable hashes for the ZDO fields that hold the laid egg's prefab name, its quality and
        /// its warmth in seconds.
        /// </summary>
        internal static readonly int EggHash = "MP_incub_egg".GetStableHashCode();
        internal static readonly int QualityHash = "MP_incub_q".GetStableHashCode();
        internal static readonly int WarmHash = "MP_incub_warm".GetStableHashCode();

        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>
        /// Needs both this incubator and the wild dragon babies feature to be on.
        /// </summary>
        internal static bool Growing => On && WildDragonBabies.On;

        /// <summary>
        /// How long one unit of fuel burns here, scaled by the fireplace fuel multiplier.
        /// </summary>
        internal static float PerFuel
        {
            // Seconds per fuel unit are 360 times the fireplace multiplier, floored at 0.01: a
            // multiplier of 0.5 gives 180 s, 0 gives 3.6 s, and a missing setting gives 360 s.
            get
            {
                float scale = Plugin.FireplaceFuelMultiplier != null ? Plugin.FireplaceFuelMultiplier.Value : 1f;

                return 360f * Mathf.Max(0.01f, scale);
            }
        }

        internal static void Register()
        {
            // The flag is set before the prefab checks, so a failed build is not retried on later
            // calls.
            if (_registered)
            {
                return;
            }

            _registered = true;

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseFire);
            Fireplace fire = prefab != null ? prefab.GetComponent<Fireplace>() : null;
            GameObject wood = PrefabManager.Instance.GetPrefab("Wood");
            ItemDrop woodItem = wood != null ? wood.GetComponent<ItemDrop>() : null;

            // The fire can be missing if the clone failed or the base brazier has no Fireplace;
            // wood is needed as the fuel item.
            if (fire == null || woodItem == null)
            {
                Plugin.Log.LogWarning(
                    "Could not build the dragon egg incubator from the standing brazier, " +
                    "so it is left out. Everything else is unaffected.");

                return;
            }

            fire.m_name = Loc.Token("incubator_name");
            fire.m_fuelItem = woodItem;

            // Starts empty and holds up to 10 units, the same cap Status shows as carried.
            // Ignition chance and interval are zeroed, and the firework item list is emptied.
            fire.m_startFuel = 0f;
            fire.m_maxFuel = 10f;
            fire.m_secPerFuel = 0f;
            fire.m_infiniteFuel = false;
            fire.m_canTurnOff = false;
            fire.m_canRefill = true;
            fire.m_igniteChance = 0f;
            fire.m_igniteInterval = 0f;
            fire.m_fireworkItemList = new Fireplace.FireworkItem[0];

            // The prefab is calmed and dressed before the icon is drawn, so the icon shows the
            // finished look; if Draw yields nothing, the brazier's own icon is used.
            Calm(prefab, fire);
            Dress(prefab);
            prefab.AddComponent<DragonIncubatorSpot>();

            Piece cloned = prefab.GetComponent<Piece>();
            Sprite icon = PaintTable.Draw(prefab) ?? (cloned != null ? cloned.m_icon : null);

            var config = new PieceConfig
            {
                Name = Loc.Token("incubator_name"),
                Description = Loc.Token("incubator_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Icon = icon,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 12, Recover = true },
                    new RequirementConfig { Item = "Coal", Amount = 4, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 4, Recover = true },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 1, Recover = true }
                }
            };

            var custom = new CustomPiece(prefab, false, config);

            if (PieceManager.Instance.AddPiece(custom))
            {
                _piece = custom.Piece;
            }

            // Apply runs on every config sync change and after piece registration, and once now,
            // so the hammer entry follows On.
            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            Apply();
        }

        /// <summary>
        /// Hides the piece from the build menu while the incubator setting is off, and shows it
        /// again when it turns on.
        /// </summary>
        private static void Apply()
        {
            if (_piece != null)
            {
                _piece.m_enabled = On;
            }
        }

        /// <summary>
        /// Removes the brazier's smoke and softens its lights.
        /// </summary>
        private static void Calm(GameObject prefab, Fireplace fire)
        {
            // Spawners are destroyed immediately and the Fireplace reference is cleared, so the
            // fire holds no reference to a removed spawner.
            foreach (SmokeSpawner spawner in prefab.GetComponentsInChildren<SmokeSpawner>(true))
            {
                UnityEngine.Object.DestroyImmediate(spawner);
            }

            fire.m_smokeSpawner = null;

            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
            {
                // Brighter lights are lowered to 1.1 and dimmer ones are left unchanged; all
                // shadows are turned off.
                light.intensity = Mathf.Min(light.intensity, 1.1f);
                light.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Adds the slab, a pillar with its collider, and the anchors for the figure, the egg and the nest.
        /// </summary>
        private static void Dress(GameObject prefab)
        {
            // Bounds of the visible brazier in prefab space. A height under 0.2 counts as
            // unusable, and a 0.7 by 1.2 by 0.7 box standing on the ground replaces it.
            Bounds view = PaintTable.Shown(prefab, prefab.transform);

            if (view.size.y < 0.2f)
            {
                view = new Bounds(new Vector3(0f, 0.6f, 0f), new Vector3(0.7f, 1.2f, 0.7f));
            }

            var group = new GameObject("MP_IncubatorLook");
            group.transform.SetParent(prefab.transform, false);

            // The slab is 1.7 times the wider horizontal side, clamped to 1.1 to 1.8: a 0.7 wide
            // brazier gives 1.19, and 1.2 gives 2.04, cut to 1.8. It lies at ground level and is
            // at most 0.14 tall.
            float slabWide = Mathf.Clamp(
                Mathf.Max(view.size.x, view.size.z) * 1.7f,
                1.1f,
                1.8f);

            Place(group.transform, Slab, new Vector3(view.center.x, 0f, view.center.z), slabWide, 0.14f, 0f);

            // The pillar is 0.85 of the brazier height, clamped to 0.8 to HatchAhead; the fallback
            // height of 1.2 gives 1.02.
            float height = Mathf.Clamp(
                view.size.y * 0.85f,
                0.8f,
                HatchAhead);

            // The pillar stands 0.38 behind the near z face of the brazier bounds.
            var edge = new Vector3(view.center.x, 0f, view.min.z - 0.38f);

            Transform post = null;

            foreach (string post_ in Pillars)
            {
                post = Place(group.transform, post_, edge, 0.42f, height, 0f);

                if (post != null)
                {
                    break;
                }
            }

            // Without a pillar, the figure anchor uses the target height; with one, it uses the
            // top of the pillar as actually shown after any squashing.
            float top = height;

            if (post != null)
            {
                Bounds shown = PaintTable.Shown(post.gameObject, prefab.transform);
                top = shown.max.y;

                // A box matching the pillar's shown bounds, on the prefab's layer, makes the
                // pillar solid.
                var collider = new GameObject("MP_IncubatorSolid") { layer = prefab.layer };
                collider.transform.SetParent(prefab.transform, false);

                var box = collider.AddComponent<BoxCollider>();
                box.center = shown.center;
                box.size = shown.size;
            }

            var standAt = new GameObject(FigureAnchor);
            standAt.transform.SetParent(prefab.transform, false);
            standAt.transform.localPosition = new Vector3(edge.x, top, edge.z);

            // The egg sits centred, 0.12 below the top of the brazier's bounds.
            var anchor = new GameObject(EggAnchor);
            anchor.transform.SetParent(prefab.transform, false);
            anchor.transform.localPosition = new Vector3(view.center.x, view.max.y - 0.12f, view.center.z);

            // The nest is a 0.28 radius sphere 0.18 above the egg anchor, on the piece_nonsolid
            // layer, carrying IncubatorNest.
            var nestSpot = new GameObject(NestName) { layer = LayerMask.NameToLayer("piece_nonsolid") };
            nestSpot.transform.SetParent(prefab.transform, false);
            nestSpot.transform.localPosition = anchor.transform.localPosition + (Vector3.up * 0.18f);

            var nest = nestSpot.AddComponent<SphereCollider>();
            nest.radius = 0.28f;
            nestSpot.AddComponent<IncubatorNest>();
        }

        /// <summary>
        /// Places a prop and squashes it down to the given height if it stands taller.
        /// </summary>
        internal static Transform Place(Transform parent, string name, Vector3 at, float wide, float most, float turn)
        {
            Transform holder = PaintTable.Prop(parent, name, at, wide, turn, out float height);

            // Props that are missing, already short enough or near zero height are returned
            // untouched, which also avoids dividing by almost nothing.
            if (holder == null || height <= most || height <= 0.001f)
            {
                return holder;
            }

            float kept = most / height;
            Vector3 scale = holder.localScale;
            holder.localScale = new Vector3(scale.x, scale.y * kept, scale.z);

            Vector3 sunk = holder.localPosition;
            holder.localPosition = new Vector3(sunk.x, at.y + ((sunk.y - at.y) * kept), sunk.z);

            return holder;
        }

        internal static GameObject EggPrefab(string name)
        {
            // Returns null for an empty name or before the scene exists.
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null)
            {
                return null;
            }

            return ZNetScene.instance.GetPrefab(name);
        }

        internal static EggGrow GrowOf(string name)
        {
            GameObject prefab = EggPrefab(name);

            return prefab != null ? prefab.GetComponent<EggGrow>() : null;
        }

        /// <summary>
        /// True only for an MP_DragonEgg-prefixed drop whose EggGrow names a grown prefab. IsEgg
        /// checks just the prefix, so Use sends any such egg to Lay, while FirstEgg picks only
        /// hatchable ones.
        /// </summary>
        internal static bool Hatches(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
            {
                return false;
            }

            if (!item.m_dropPrefab.name.StartsWith("MP_DragonEgg", StringComparison.Ordinal))
            {
                return false;
            }

            EggGrow grow = item.m_dropPrefab.GetComponent<EggGrow>();

            return grow != null && grow.m_grownPrefab != null;
        }

        internal static bool IsEgg(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null &&
                   item.m_dropPrefab.name.StartsWith("MP_DragonEgg", StringComparison.Ordinal);
        }

        /// <summary>
        /// Ordinal match on each kind's Egg name; the first match wins and null means no kind.
        /// </summary>
        internal static WildDragonKind KindOfEgg(string name)
        {
            foreach (WildDragonKind kind in WildDragons.Kinds)
            {
                if (string.Equals(kind.Egg, name, StringComparison.Ordinal))
                {
                    return kind;
                }
            }

            return null;
        }

        /// <summary>
        /// The egg's own grow time, or an hour when it has none.
        /// </summary>
        internal static float GrowTime(string name)
        {
            EggGrow grow = GrowOf(name);

            return grow != null && grow.m_growTime > 0f ? grow.m_growTime : 3600f;
        }

        internal static float WarmOf(ItemDrop.ItemData item)
        {
            string raw;

            // Missing data or an unparsable string reads as 0, and negative values are clamped to
            // 0, so "90.5" gives 90.5 and "-3" gives 0.
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(WarmData, out raw))
            {
                return 0f;
            }

            float seconds;

            if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                return 0f;
            }

            return Mathf.Max(0f, seconds);
        }

        /// <summary>
        /// Returns the item's shared display name token, or the prefab name itself when no such
        /// item exists.
        /// </summary>
        internal static string FuelName(string prefab)
        {
            GameObject item = PrefabManager.Instance.GetPrefab(prefab);
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;

            return drop != null ? drop.m_itemData.m_shared.m_name : prefab;
        }

        /// <summary>
        /// Builds unlocalized text with tokens; HoverIncubator localizes it. Lines come in order:
        /// name, an off notice or the egg line, the fuel line, then prompts; an invalid view yields
        /// only the name.
        /// </summary>
        internal static string Status(DragonIncubatorSpot spot, bool nest)
        {
            string text = Loc.T("incubator_name");

            if (spot == null || spot.View == null || !spot.View.IsValid())
            {
                return text;
            }

            if (!On)
            {
                return text + "\n" + Loc.T("incubator_off");
            }

            ZDO view = spot.View.GetZDO();
            // An empty egg string means nothing has been laid.
            string egg = view.GetString(EggHash, "");
            float fuel = view.GetFloat(ZDOVars.s_fuel, 0f);

            bool burning = spot.Fire != null && spot.Fire.IsBurning();

            if (string.IsNullOrEmpty(egg))
            {
                text += "\n" + Loc.T("incubator_empty");
            }
            else
            {
                GameObject prefab = EggPrefab(egg);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                string who = drop != null ? drop.m_itemData.m_shared.m_name : egg;
                float warm = view.GetFloat(WarmHash, 0f);
                float need = GrowTime(egg);

                // A disabled babies feature outranks the fire state. A burning fire shows the
                // minutes left (need minus warm), and a cold one shows the percentage warmed so
                // far.
                if (!WildDragonBabies.On)
                {
                    text += "\n" + Loc.T("incubator_babies_off", who);
                }
                else if (burning)
                {
                    text += "\n" + Loc.T("incubator_warm", who,
                        DragonIncubatorMath.Minutes(need - warm));
                }
                else
                {
                    text += "\n" + Loc.T("incubator_cold", who, DragonIncubatorMath.Percent(warm, need));
                }
            }

            // Display only; it matches the m_maxFuel of 10 set in Register.
            int carried = 10;

            // With no fuel, the fire counts as out unless it burns without fuel. A burning fire
            // shows time left as fuel times PerFuel, so 3 units at 360 s give 1080 s.
            if (fuel <= 0f && !(spot.Fire != null && spot.Fire.m_infiniteFuel))
            {
                text += "\n" + Loc.T("incubator_fire_out");
            }
            else if (burning)
            {
                text += "\n" + Loc.T("incubator_fuel", Mathf.CeilToInt(fuel), carried,
                    DragonIncubatorMath.Minutes(fuel * PerFuel));
            }
            else
            {
                text += "\n" + Loc.T("incubator_unlit", Mathf.CeilToInt(fuel), carried);
            }

            // The nest offers lay or take depending on whether an egg is present; the fire itself
            // offers adding fuel.
            if (nest)
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] " +
                        Loc.T(string.IsNullOrEmpty(egg) ? "incubator_lay" : "incubator_take");
            }
            else
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("incubator_add");
            }

            text += "\n[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_useitem";

            return text;
        }

        /// <summary>
        /// Puts one unit of fuel into the fire, refusing it when it does not fit.
        /// </summary>
        internal static bool Feed(DragonIncubatorSpot spot, Humanoid user, ItemDrop.ItemData item)
        {
            if (spot == null || spot.Fire == null || spot.View == null || !spot.View.IsValid() ||
                user == null || item == null || item.m_dropPrefab == null)
            {
                return false;
            }

            // Units per item come from the prefab name; zero or less means it is not an accepted
            // fuel.
            float units = DragonIncubatorMath.Units(item.m_dropPrefab.name);

            if (units <= 0f)
            {
                return false;
            }

            float carried = spot.View.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

            if (!DragonIncubatorMath.Fits(carried, units, spot.Fire.m_maxFuel))
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("incubator_full"));

                return true;
            }

            // Ownership is claimed only when the object has no owner at all.
            if (!spot.View.HasOwner())
            {
                spot.View.ClaimOwnership();
            }

            user.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$msg_fireadding", item.m_shared.m_name));

            // One item is removed first, then its units are added to the fire.
            user.GetInventory().RemoveItem(item, 1);
            spot.Fire.AddFuel(units);

            return true;
        }

        /// <summary>The first item found of the accepted fuels, in their listed order.</summary>
        internal static ItemDrop.ItemData FirstFuel(Inventory bag)
        {
            if (bag == null)
            {
                return null;
            }

            // The outer loop runs over the fuel list, so list order, not inventory order, decides
            // which fuel is used.
            foreach (string name in DragonIncubatorMath.Fuels)
            {
                foreach (ItemDrop.ItemData item in bag.GetAllItems())
                {
                    if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == name)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        internal static ItemDrop.ItemData FirstEgg(Inventory bag)
        {
            if (bag == null)
            {
                return null;
            }

            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (Hatches(item))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// The one use of a held item. An egg goes in, fuel goes on, and anything else says what this
        /// is for.
        /// </summary>
        internal static bool Use(DragonIncubatorSpot spot, Humanoid user, ItemDrop.ItemData item)
        {
            // When off, the use is still reported as handled after the message, so the item is not
            // used elsewhere.
            if (spot == null || user == null || item == null)
            {
                return false;
            }

            if (!On)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("incubator_off"));

                return true;
            }

            // Eggs are checked before fuels.
            if (IsEgg(item))
            {
                return spot.Lay(user, item);
            }

            if (DragonIncubatorMath.Units(item.m_dropPrefab != null ? item.m_dropPrefab.name : "") > 0f)
            {
                return Feed(spot, user, item);
            }

            user.Message(MessageHud.MessageType.Center, Loc.T("incubator_wants"));

            return true;
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UseItem))]
        [HarmonyPrefix]
        private static bool UseOnIncubator(Fireplace __instance, Humanoid user, ItemDrop.ItemData item,
            ref bool __result, bool __runOriginal)
        {
            // Plain fireplaces return true and run the original UseItem unchanged.
            var spot = __instance != null ? __instance.GetComponent<DragonIncubatorSpot>() : null;

            if (spot == null)
            {
                return true;
            }

            // If another prefix already cancelled the original, this one does nothing and keeps
            // skipping it.
            if (!__runOriginal)
            {
                return false;
            }

            // Returning false skips Fireplace.UseItem, so only the incubator logic applies.
            __result = Use(spot, user, item);

            return false;
        }

        /// <summary>
        /// Interacting feeds the first accepted fuel found in the player's inventory.
        /// </summary>
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        [HarmonyPrefix]
        private static bool FeedIncubator(Fireplace __instance, Humanoid user, bool hold,
            ref bool __result, bool __runOriginal)
        {
            var spot = __instance != null ? __instance.GetComponent<DragonIncubatorSpot>() : null;

            if (spot == null)
            {
                return true;
            }

            if (!__runOriginal)
            {
                return false;
            }

            // Defaults to not handled; held interactions and a null user do nothing.
            __result = false;

            if (hold || user == null)
            {
                return false;
            }

            if (!On)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("incubator_off"));

                return false;
            }

            // Interaction feeds the first accepted fuel in the bag without the player holding it.
            ItemDrop.ItemData held = FirstFuel(user.GetInventory());

            if (held == null)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("incubator_needs_fuel"));

                return false;
            }

            __result = Feed(spot, user, held);

            return false;
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
        [HarmonyPrefix]
        private static bool HoverIncubator(Fireplace __instance, ref string __result)
        {
            // Only incubators get this text, built with the nest flag off so the prompt is to add
            // fuel.
            var spot = __instance != null ? __instance.GetComponent<DragonIncubatorSpot>() : null;

            if (spot == null)
            {
                return true;
            }

            __result = Localization.instance.Localize(Status(spot, false));

            return false;
        }
    }
}
