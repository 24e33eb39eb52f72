/*
 * Registers the leap shield and the Eldflaug rune as Forge items cloned from existing prefabs.
 * Their recipes are enabled only while the feature is on and BossGates reports the matching boss
 * beaten, and that gate is rechecked every two seconds from the local player's update. The same
 * update reads the leap and burst keys and sends a burst to the controlled ship's deck, or else to
 * a cart's. Launch effects play locally and go out over a routed RPC that other clients play, with
 * the sender skipping its own copy. Harmony postfixes add a RuneDeck to each networked ship and
 * cart on Awake, handle runes, fans and batteries used on a helm or cart that the game did not
 * take, and append deck lines to hover text.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Rune devices: the leap shield and the Eldflaug rune recipes, the
    /// leap and burst keys, the shared launch effects, and the hooks that
    /// fit runes and batteries at a ship's helm or on a cart.
    /// </summary>
    [HarmonyPatch]
    internal static class RuneDevices
    {
        /// <summary>
        /// Read only through the clamped properties below, which fall back to defaults while an
        /// entry is still null.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> LeapHeight;
        internal static Synced<float> RocketStrength;
        internal static Synced<float> TopSpeed;
        /// <summary>
        /// A shortcut whose main key is None counts as unbound in KeySet, and its key is never
        /// polled.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> LeapKey;
        internal static ConfigEntry<KeyboardShortcut> BurstKey;

        /// <summary>
        /// Matched against an item's drop prefab name in Is, so these must equal the cloned prefab
        /// names.
        /// </summary>
        internal const string ShieldItem = "MP_RuneLeapShield";
        internal const string RocketItem = "MP_Rune_Eldflaug";
        public const string FanItem = "MP_Rune_Vindbelgr";
        internal const string CoreItem = "SurtlingCore";

        /// <summary>
        /// Registered in Hook and sent in Fx; both ends use the same int, Vector3, Quaternion
        /// signature, and kind picks the effect in Play.
        /// </summary>
        internal const string FxRpc = "MP_RuneFx";
        internal const int FxLeap = 1;
        internal const int FxRocket = 2;

        internal static bool On { get { return Enabled != null && Enabled.Value; } }
        /// <summary>
        /// A configured 30 becomes 20 and a null entry gives 12; Strength and Cap clamp the same
        /// way.
        /// </summary>
        internal static float Height { get { return Mathf.Clamp(LeapHeight == null ? 12f : LeapHeight.Value, 6f, 20f); } }
        internal static float Strength { get { return Mathf.Clamp(RocketStrength == null ? 1f : RocketStrength.Value, 0.25f, 2f); } }
        internal static float Cap { get { return Mathf.Clamp(TopSpeed == null ? 14f : TopSpeed.Value, 6f, 24f); } }

        private const string ShieldGate = "defeated_bonemass";
        private const string RocketGate = "defeated_gdking";

        /// <summary>
        /// Kept so Gate can toggle them later; each stays null if its item could not be made.
        /// </summary>
        private static Recipe _shieldRecipe;
        private static Recipe _rocketRecipe;

        internal static bool KeySet(ConfigEntry<KeyboardShortcut> key)
        {
            return key != null && key.Value.MainKey != KeyCode.None;
        }

        internal static void Register()
        {
            // The shield clones a banded shield, needs Forge level 2, and the tune step adds 2 to
            // its weight.
            _shieldRecipe = AddItem(ShieldItem, "ShieldBanded", "rune_leapshield_name",
                "rune_leapshield_desc", 2,
                new RequirementConfig[] {
                    new RequirementConfig { Item = "Iron", Amount = 8 },
                    new RequirementConfig { Item = "FineWood", Amount = 6 },
                    new RequirementConfig { Item = CoreItem, Amount = 3 },
                    new RequirementConfig { Item = "LeatherScraps", Amount = 4 } },
                delegate(ItemDrop.ItemData.SharedData shared) { shared.m_weight += 2f; });

            // The rune clones a trophy and becomes a non-stacking material with weight 6 and no
            // trade value.
            _rocketRecipe = AddItem(RocketItem, "TrophySurtling", "rune_eldflaug_name",
                "rune_eldflaug_desc", 1,
                new RequirementConfig[] {
                    new RequirementConfig { Item = "Bronze", Amount = 4 },
                    new RequirementConfig { Item = CoreItem, Amount = 2 },
                    new RequirementConfig { Item = "FineWood", Amount = 4 } },
                delegate(ItemDrop.ItemData.SharedData shared) {
                    shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    shared.m_maxStackSize = 1;
                    shared.m_weight = 6f;
                    shared.m_value = 0;
                });

            // Runs once at once so recipes start in the right state before the periodic recheck.
            Gate();
        }

        internal static Recipe AddItem(string name, string from, string title, string desc, int level,
            RequirementConfig[] needs, System.Action<ItemDrop.ItemData.SharedData> tune)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(from);
            // A missing source prefab is logged and yields null, which leaves the recipe field
            // null for Gate to skip.
            if (source == null)
            {
                Plugin.Log.LogWarning("Rune devices could not find " + from + ", so " + name + " is not made this session.");
                return null;
            }
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (prefab == null) { return null; }
            // Adjusts the clone's shared data before it is wrapped and registered.
            tune(prefab.GetComponent<ItemDrop>().m_itemData.m_shared);
            CustomItem item = new CustomItem(prefab, false, new ItemConfig
            {
                Name = Loc.Token(title),
                Description = Loc.Token(desc),
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = level,
                Requirements = needs
            });
            if (!ItemManager.Instance.AddItem(item))
            {
                return null;
            }
            // Unwraps Jotunn's recipe wrapper, or gives null when none was built.
            return item.Recipe == null ? null : item.Recipe.Recipe;
        }

        internal static void Gate()
        {
            // Each recipe needs the feature on and its own boss; the other device groups are
            // regated on the same call.
            if (_shieldRecipe != null) { _shieldRecipe.m_enabled = On && BossGates.Beaten(ShieldGate); }
            if (_rocketRecipe != null) { _rocketRecipe.m_enabled = On && BossGates.Beaten(RocketGate); }
            DeviceBattery.Gate();
            RuneFan.Apply();
            RuneLights.Apply();
            RuneStakes.Apply();
        }

        internal static bool Is(ItemDrop.ItemData item, string prefab)
        {
            // Items with no drop prefab never match.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefab;
        }

        internal static bool Free(Player player)
        {
            // Only the local, living player, with no busy UI and not typing, may trigger keys.
            return player != null && player == Player.m_localPlayer && !player.IsDead() &&
                   !Ui.Busy() && !KeyActions.Typing();
        }

        /// <summary>
        /// Starts at 0, so the first local update gates at once.
        /// </summary>
        private static float _nextGate;

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void Listen(Player __instance)
        {
            if (__instance != Player.m_localPlayer) { return; }
            // Gate runs before the On check, so turning the feature off still disables the recipes
            // within two seconds.
            if (Time.time >= _nextGate) { _nextGate = Time.time + 2f; Gate(); }
            if (!On || !Free(__instance)) { return; }
            if (KeySet(LeapKey) && Shortcuts.Down(LeapKey.Value))
            {
                Leapshield.Ask();
            }
            if (KeySet(BurstKey) && Shortcuts.Down(BurstKey.Value))
            {
                Ship ship = __instance.GetControlledShip();
                // The ship being steered takes priority; otherwise a cart is looked up, and with
                // neither nothing happens.
                RuneDeck deck = ship != null ? ship.GetComponent<RuneDeck>() : RuneDeck.CartFor(__instance, 1);
                if (deck != null) { deck.AskBurst(__instance); }
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void Hook()
        {
            // Without a routed RPC instance the handler is not registered, and effects from others
            // are never played here.
            if (ZRoutedRpc.instance == null) { return; }
            ZRoutedRpc.instance.Register<int, Vector3, Quaternion>(FxRpc, OnFx);
        }

        internal static void Fx(int kind, Vector3 at, Quaternion turn)
        {
            // Plays locally first; the broadcast to Everybody also reaches the sender, which OnFx
            // drops by session ID to avoid a double effect.
            Play(kind, at, turn, true);
            if (ZRoutedRpc.instance == null) { return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, FxRpc, kind, at, turn);
        }

        private static void OnFx(long sender, int kind, Vector3 at, Quaternion turn)
        {
            if (sender == ZDOMan.GetSessionID()) { return; }
            Play(kind, at, turn, false);
        }

        /// <summary>
        /// Effects that could not be found, so each is warned about once.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>();

        private static void Play(int kind, Vector3 at, Quaternion turn, bool own)
        {
            // Nothing plays on a headless server, with no local player, or farther than 120 m from
            // the player.
            if (Jotunn.Managers.GUIManager.IsHeadless() || Player.m_localPlayer == null ||
                Vector3.Distance(Player.m_localPlayer.transform.position, at) > 120f)
            {
                return;
            }
            if (kind == FxLeap)
            {
                // A leap plays two effects and a rocket one; any other kind plays nothing.
                Spawn("fx_DvergerMage_Support_start", at, turn, own);
                Spawn("sfx_imp_fireball_launch", at, turn, own);
                return;
            }
            if (kind == FxRocket)
            {
                Spawn("sfx_fader_firebreath_in", at, turn, own);
            }
        }

        internal static void Spawn(string name, Vector3 at, Quaternion turn, bool own = false, float scale = 1.0f)
        {
            GameObject fab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (fab == null)
            {
                // HashSet.Add is true only the first time, so each missing name is warned about
                // once per session.
                if (Missing.Add(name))
                {
                    Plugin.Log.LogWarning("Rune devices could not find the effect " + name + ", so it is left out. Said once.");
                }
                return;
            }
            ZNetView net = fab.GetComponent<ZNetView>();
            // Prefabs with a ZNetView are networked objects, so only the client that fired the
            // effect spawns them; plain effects spawn on every client.
            if (net != null && !own) { return; }
            GameObject burst = Object.Instantiate(fab, at, turn);
            // Shrinking applies only below 0.99; particles switch to hierarchy scaling so they
            // follow the transform. Lights are capped, e.g. intensity 3 at scale 0.5 gives 0.55,
            // with range at most 5 and no shadows.
            if (scale < 0.99f)
            {
                burst.transform.localScale *= scale;
                foreach (ParticleSystem particles in burst.GetComponentsInChildren<ParticleSystem>())
                {
                    ParticleSystem.MainModule main = particles.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                foreach (Light light in burst.GetComponentsInChildren<Light>())
                {
                    light.intensity = Mathf.Min(light.intensity, 1.1f) * scale;
                    light.range = Mathf.Min(light.range, 5f);
                    light.shadows = LightShadows.None;
                }
            }
        }

        [HarmonyPatch(typeof(Ship), "Awake")]
        [HarmonyPostfix]
        private static void Fit(Ship __instance)
        {
            // Skips ships that already have a deck or have no ZDO, so only networked ships get
            // one, and only once.
            if (__instance == null || __instance.GetComponent<RuneDeck>() != null) { return; }
            ZNetView net = __instance.GetComponent<ZNetView>();
            if (net == null || net.GetZDO() == null) { return; }
            __instance.gameObject.AddComponent<RuneDeck>().Setup(__instance);
        }

        internal static readonly bool CartsOn = true;

        [HarmonyPatch(typeof(Vagon), "Awake")]
        [HarmonyPostfix]
        private static void FitCart(Vagon __instance)
        {
            // Prefabs named with the MP_Cart_ prefix are left without a deck, and a cart also
            // needs a networked view and a Rigidbody.
            if (!CartsOn || __instance == null || __instance.GetComponent<RuneDeck>() != null ||
                __instance.name.StartsWith("MP_Cart_")) { return; }
            ZNetView net = __instance.GetComponent<ZNetView>();
            if (net == null || net.GetZDO() == null || __instance.GetComponent<Rigidbody>() == null) { return; }
            __instance.gameObject.AddComponent<RuneDeck>().SetupCart(__instance);
        }

        [HarmonyPatch(typeof(Vagon), "UseItem")]
        [HarmonyPostfix]
        private static void UseOnCart(Vagon __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Acts only when the game's own UseItem returned false and the feature is on, so
            // normal cart use is untouched.
            if (__result || !On || __instance == null) { return; }
            Player player = user as Player;
            RuneDeck deck = __instance.GetComponent<RuneDeck>();
            if (player == null || player != Player.m_localPlayer || deck == null) { return; }
            // Rune, fan and battery are tried in that order, and the deck's answer becomes the use
            // result.
            if (Is(item, RocketItem)) { __result = deck.AskFit(player, item); return; }
            if (Is(item, FanItem)) { __result = deck.AskFitFan(player, item); return; }
            if (DeviceBattery.KindOf(item) != 0) { __result = deck.AskSeat(player, item); }
        }

        [HarmonyPatch(typeof(Vagon), "GetHoverText")]
        [HarmonyPostfix]
        private static void HoverCart(Vagon __instance, ref string __result)
        {
            // Empty hover text is left empty, so deck lines never appear on their own.
            if (!On || __instance == null || string.IsNullOrEmpty(__result)) { return; }
            RuneDeck deck = __instance.GetComponent<RuneDeck>();
            if (deck != null) { __result += deck.HoverLines(); }
        }

        [HarmonyPatch(typeof(ShipControlls), "UseItem")]
        [HarmonyPostfix]
        private static void UseOnHelm(ShipControlls __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Mirrors the cart handler, reaching the deck through the helm's ship.
            if (__result || !On || __instance == null || __instance.m_ship == null) { return; }
            Player player = user as Player;
            RuneDeck deck = __instance.m_ship.GetComponent<RuneDeck>();
            if (player == null || player != Player.m_localPlayer || deck == null) { return; }
            if (Is(item, RocketItem)) { __result = deck.AskFit(player, item); return; }
            if (Is(item, FanItem)) { __result = deck.AskFitFan(player, item); return; }
            if (DeviceBattery.KindOf(item) != 0) { __result = deck.AskSeat(player, item); }
        }

        [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
        [HarmonyPostfix]
        private static void Hover(ShipControlls __instance, ref string __result)
        {
            // Same rule as the cart: deck lines are added only to existing hover text.
            if (!On || __instance == null || __instance.m_ship == null || string.IsNullOrEmpty(__result)) { return; }
            RuneDeck deck = __instance.m_ship.GetComponent<RuneDeck>();
            if (deck != null) { __result += deck.HoverLines(); }
        }
    }
}
