using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Lantern Ring: a ring that wakes to one of seven colours. Any awake colour
    /// can lift its wearer in open air, for flight.
    /// </summary>
    [HarmonyPatch]
    internal static class LanternRing
    {
        /// <summary>
        /// The ring's own prefab name: a clone of one of the game's small gems.
        /// </summary>
        internal const string GreenName = "MP_LanternRing_Green";

        /// <summary>The ring keeps its colour as text in <see cref="ItemDrop.ItemData.m_customData"/>.</summary>
        internal const string ColourKey = "mp_lr_colour";

        /// <summary>The same colour, kept on the player.</summary>
        internal const string PlayerKey = "mp_lr_colour";

        /// <summary>Time of the last counted change.</summary>
        internal const string ChangedKey = "mp_lr_changed";

        internal const int GreenColour = 0;
        internal const int None = -1;
        internal const int Count = 7;

        /// <summary>Minutes a colour must rest before it can be changed.</summary>
        internal static Synced<float> ChangeRest;
        /// <summary>The armour glow on the ring.</summary>
        internal static Synced<bool> ArmourGlow;
        /// <summary>The ring's forge recipe.</summary>
        internal static Synced<bool> ForgeRecipe;
        /// <summary>Server: the ring in the game and its recipe.</summary>
        internal static Synced<bool> Enabled;
        /// <summary>Server: may the ring lift its wearer in open air.</summary>
        internal static Synced<bool> Flight;
        /// <summary>Server: charge spent a second while flying.</summary>
        internal static Synced<float> FlightDrain;
        /// <summary>The key that starts and stops flying.</summary>
        internal static ConfigEntry<KeyboardShortcut> FlightKey;
        /// <summary>Whether a double tap of jump in the air lands a flight.</summary>
        internal static ConfigEntry<bool> JumpLands;

        /// <summary>Two jumps within this window is a double tap.</summary>
        private const float TapGap = 0.4f;

        /// <summary>Climb speed while holding jump.</summary>
        private const float Rise = 6f;


        /// <summary>Ascent acceleration while holding to rise.</summary>
        private const float RiseAccel = 18f;
        /// <summary>Forward speed of flight.</summary>
        private const float FlySpeed = 9f;
        /// <summary>Forward speed gliding, aiming down without the button.</summary>
        private const float GlideSpeed = 6f;
        /// <summary>How quickly the wearer turns toward where they are pushed.</summary>
        private const float Steer = 14f;
        /// <summary>How fast a gliding wearer drifts down.</summary>
        private const float GlideFall = 2.5f;
        /// <summary>How many times the flight speed the wearer goes while speeding up.</summary>
        private const float BoostSpeed = 2.3f;
        /// <summary>Extra charge spent a second while speeding up.</summary>
        private const float BoostCost = 2.5f;

        /// <summary>Whether Apply is hooked to the config and item events.</summary>
        private static bool _hooked;
        /// <summary>The ring's recipes, switched on and off by Apply.</summary>
        private static readonly List<Recipe> Recipes = new List<Recipe>();

        /// <summary>Aloft under the ring.</summary>
        private static bool _flew;
        /// <summary>Rising: climbing rather than gliding.</summary>
        private static bool _rising;
        /// <summary>Keeps <c>m_maxAirAltitude</c> following the wearer so the
        /// native fall-damage checks see the ground they actually left.</summary>
        private static bool _soft;
        /// <summary>Powered flight is on.</summary>
        private static bool _mode;
        /// <summary>Speeding up with the run key while moving.</summary>
        private static bool _boosting;
        /// <summary>The key asked to start or stop this frame.</summary>
        private static bool _toggle;
        /// <summary>A jump press while airborne, carried to the next fixed update.</summary>
        private static bool _airJump;
        /// <summary>How long the jump has been held continuously in the air.</summary>
        private static float _jumpHeld;
        /// <summary>Until then a launch from the ground does not count as grounded.</summary>
        private static float _launchUntil;
        /// <summary>Land flight on the next fixed update. Key listeners run between fixed updates, so the landing is carried across.</summary>
        private static bool _land;
        /// <summary>The awakened ring being worn, found twice a second rather than every update.</summary>
        private static ItemDrop.ItemData _worn;
        /// <summary>An error has already been logged once.</summary>
        private static bool _failed;
        private static float _checkAt;

        /// <summary>The ring is in the game and its recipe is live.</summary>
        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>Whether flying is allowed.</summary>
        internal static bool FlightOn => On && Flight != null && Flight.Value;

        /// <summary>Whether this client's player is aloft under the ring right now.</summary>
        internal static bool Flying => _flew;

        /// <summary>Whether this client's player is climbing rather than gliding.</summary>
        internal static bool Rising => _flew && _rising;

        /// <summary>Whether this client's player is aloft and speeding up.</summary>
        internal static bool Boosting => _flew && _boosting;

        /// <summary>Flying on the ring's own power: it climbs and spends charge.</summary>
        internal static bool Powered => _mode;

        /// <summary>Charge spent per second while flying, clamped to 0.1..20 and scaled
        /// by the wearer's thrift and oath.</summary>
        private static float Drain =>
            (FlightDrain != null ? Mathf.Clamp(FlightDrain.Value, 0.1f, 20f) : 2f) * LanternGrowth.Thrift(Player.m_localPlayer) * RingOath.Drain;

        /// <summary>Make the ring once: the game must have registered its gems first.</summary>
        internal static void Register()
        {
            // _hooked keeps the events from being subscribed twice when Register runs again; Make
            // still runs every time and returns early once the ring exists.
            if (!_hooked)
            {
                _hooked = true;
                ConfigSync.Changed += Apply;
                ItemManager.OnItemsRegistered += Apply;
            }
            Make();
        }

        /// <summary>Clone one of the game's gems into the ring and add it with its forge recipe.</summary>
        private static void Make()
        {
            // Register can run more than once, so an existing prefab means the ring is already
            // made.
            if (PrefabManager.Instance.GetPrefab(GreenName) != null)
            {
                return;
            }

            // The first gem the game has, in the order of Sources.
            GameObject source = null;
            // source is cleared after each miss, so the loop leaves it null when no candidate is
            // both present and an item.
            foreach (string candidate in Sources)
            {
                source = PrefabManager.Instance.GetPrefab(candidate);
                if (source != null && source.GetComponent<ItemDrop>() != null)
                {
                    break;
                }
                source = null;
            }
            if (source == null)
            {
                Plugin.Log.LogWarning("The game has no small gem to make the Lantern Ring from, so it is left out.");
                return;
            }

            GameObject ring = PrefabManager.Instance.CreateClonedPrefab(GreenName, source);
            var drop = ring != null ? ring.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Plugin.Log.LogWarning("The Lantern Ring could not be made, so it is left out.");
                if (ring != null)
                {
                    // A clone without an ItemDrop is destroyed, so no half-made prefab stays
                    // registered under the ring's name.
                    UnityEngine.Object.DestroyImmediate(ring);
                }
                return;
            }

            // The colour, and a glowing light at the hip.
            LegendKit.Paint(ring, Unwoken, 2.5f, 3f);

            // The light hangs under a child named attach_Hips, kept inactive on the prefab, so the
            // glow is not lit on the item as it lies.
            var attach = new GameObject("attach_Hips");
            attach.transform.SetParent(ring.transform, false);
            attach.SetActive(false);

            var glow = new GameObject("lantern_ring_glow");
            glow.transform.SetParent(attach.transform, false);
            glow.transform.localPosition = new Vector3(0f, 0.3f, 0.25f);
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Unwoken;
            light.range = 5f;
            light.intensity = 1.1f * LanternCalm.Level;
            light.shadows = LightShadows.None;
            glow.AddComponent<LanternHipLight>();

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
            shared.m_name = Loc.Token("lantern_ring_name");
            shared.m_description = Loc.Token("lantern_ring_desc");
            Sprite[] icons = LanternLooks.RingIcons();
            if (icons != null)
            {
                shared.m_icons = icons;
            }
            shared.m_equipDuration = 0.5f;
            shared.m_useDurability = false;
            shared.m_maxQuality = 1;
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.3f;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_attachOverride = ItemDrop.ItemData.ItemType.None;

            // A dropped ring drops as itself.
            drop.m_itemData.m_dropPrefab = ring;

            var item = new CustomItem(ring, false, new ItemConfig
            {
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 1,
                Amount = 1,
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig { Item = "Crystal", Amount = 5 },
                    new RequirementConfig { Item = "Iron", Amount = 10 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 3 },
                },
            });
            // Recipes are kept so Apply can switch them on and off later without rebuilding the
            // item.
            if (item.Recipe?.Recipe != null)
            {
                Recipes.Add(item.Recipe.Recipe);
            }
            if (!ItemManager.Instance.AddItem(item))
            {
                Plugin.Log.LogWarning("The Lantern Ring could not be added to the game's item list.");
            }
        }

        /// <summary>Turn the ring's recipe on or off from the wanted values, and let the
        /// hearth recipes follow.</summary>
        internal static void Apply()
        {
            // The recipe is live only while the ring itself is on and the forge recipe is wanted;
            // a null setting counts as off.
            bool on = On && ForgeRecipe != null && ForgeRecipe.Value;
            foreach (Recipe recipe in Recipes)
            {
                if (recipe != null)
                {
                    recipe.m_enabled = on;
                }
            }
            RuneHearth.Apply();
        }

        /// <summary>Whether this item is the ring, whatever its colour.</summary>
        internal static bool IsRing(ItemDrop.ItemData item)
        {
            // A ring is recognised by its drop prefab's name, so every colour is the same item and
            // differs only in its custom data.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == GreenName;
        }

        /// <summary>The colour a ring wears, or <see cref="None"/> while it is asleep.</summary>
        internal static int ColourOf(ItemDrop.ItemData item)
        {
            // Missing data, text that is not an integer, or a value outside 0..6 all read as
            // asleep, so bad saved data never indexes Tones or Names.
            if (item == null || item.m_customData == null ||
                !item.m_customData.TryGetValue(ColourKey, out string raw) ||
                !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ||
                value < 0 || value >= Count)
            {
                return None;
            }
            return value;
        }

        /// <summary>The colour a player has bound theirs to, or <see cref="None"/>.</summary>
        internal static int ColourOf(Player player)
        {
            if (player == null || player.m_customData == null ||
                !player.m_customData.TryGetValue(PlayerKey, out string raw) ||
                !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ||
                value < 0 || value >= Count)
            {
                return None;
            }
            return value;
        }

        /// <summary>Whether a colour is one of the seven.</summary>
        internal static bool Valid(int colour)
        {
            return colour >= 0 && colour < Count;
        }

        /// <summary>A ring's colour's own hue.</summary>
        internal static Color Tone(int colour)
        {
            return Valid(colour) ? Tones[colour] : Unwoken;
        }

        /// <summary>The colour's name, as told.</summary>
        internal static string NameOf(int colour)
        {
            return Valid(colour) ? Loc.T("lantern_colour_" + Names[colour].ToLowerInvariant()) : Loc.T("lantern_colour_none");
        }

        /// <summary>The kind of person a ring of this colour suits, as told.</summary>
        internal static string ThemeOf(int colour)
        {
            return Valid(colour) ? Loc.T("lantern_theme_" + Names[colour].ToLowerInvariant()) : "";
        }

        /// <summary>When the colour last changed, on the server's clock, or -1.</summary>
        internal static double ChangedAt(Player player)
        {
            if (player == null || player.m_customData == null ||
                !player.m_customData.TryGetValue(ChangedKey, out string raw) ||
                !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double time))
            {
                return -1;
            }
            return time;
        }

        /// <summary>How much of the rest is left, in seconds. Zero when it is none.</summary>
        internal static float RestLeft(Player player)
        {
            // The rest is clamped to 0..10080 minutes, one week; zero or less means changes never
            // rest.
            float rest = ChangeRest != null ? Mathf.Clamp(ChangeRest.Value, 0f, 10080f) : 0f;
            double changed = ChangedAt(player);
            if (rest <= 0f || changed < 0 || ZNet.instance == null)
            {
                return 0f;
            }
            // changed is in server seconds and rest in minutes, so a 30 minute rest changed at
            // 1000 s ends at 2800 s. The result is capped at the full rest, so a clock that went
            // backwards never shows more than the whole rest.
            double left = changed + rest * 60.0 - ZNet.instance.GetTimeSeconds();
            return left <= 0 ? 0f : Mathf.Min((float)left, rest * 60f);
        }

        /// <summary>
        /// Put a colour on a player. The first choice is free; a later counted change
        /// starts the rest.
        /// </summary>
        internal static void SetColour(Player player, int colour, bool counted)
        {
            if (player == null || !Valid(colour))
            {
                return;
            }
            int had = ColourOf(player);
            player.m_customData[PlayerKey] = colour.ToString(CultureInfo.InvariantCulture);
            // The first colour is no change, so it starts no rest.
            if (counted && had != None && ZNet.instance != null)
            {
                player.m_customData[ChangedKey] = ZNet.instance.GetTimeSeconds().ToString("0.#", CultureInfo.InvariantCulture);
            }
            Sync(player);
            // Zero forces Step to re-find the worn ring on its next tick instead of waiting up to
            // half a second.
            _checkAt = 0f;
            // Setting the same colour again still syncs and may stamp the rest, but it wakes no
            // message, effect or power reset.
            if (had != colour)
            {
                LanternPowers.Forget(player);
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("lantern_ring_awoke", NameOf(colour), ThemeOf(colour)));
                Vector3 wake = player.GetCenterPoint();
                LanternPowers.Fx(1, colour, wake, Vector3.zero);
            }
        }

        /// <summary>Keep the carried rings' saved colour matching the player's, and keep
        /// their variant at zero.</summary>
        internal static void Sync(Player player)
        {
            // The player's colour is the source of truth: every carried ring is rewritten to match
            // it, or has its colour removed when the player has none. m_onChanged fires only when
            // something really changed.
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return;
            }
            int colour = ColourOf(player);
            bool changed = false;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!IsRing(item))
                {
                    continue;
                }
                if (ColourOf(item) != colour)
                {
                    if (item.m_customData == null)
                    {
                        item.m_customData = new Dictionary<string, string>();
                    }
                    if (colour == None)
                    {
                        item.m_customData.Remove(ColourKey);
                    }
                    else
                    {
                        item.m_customData[ColourKey] = colour.ToString(CultureInfo.InvariantCulture);
                    }
                    changed = true;
                }
                // The variant is held at zero, so the colour shows only through the icon and the
                // tooltip, never through the item's own variant.
                if (item.m_variant != 0)
                {
                    item.m_variant = 0;
                    changed = true;
                }
            }
            if (changed && inventory.m_onChanged != null)
            {
                inventory.m_onChanged();
            }
        }

        /// <summary>Wherever a ring is shown, showing its own colour.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
        private static void Icon(ItemDrop.ItemData __instance, ref Sprite __result)
        {
            if (!IsRing(__instance))
            {
                return;
            }
            Sprite[] icons = __instance.m_shared?.m_icons;
            // Icon slot 0 is the asleep ring, so colour c uses slot c + 1; None (-1) gives 0 and
            // the index > 0 check keeps the base icon. A set with fewer than Count + 1 icons
            // leaves the later colours on the default.
            int index = ColourOf(__instance) + 1;
            if (icons != null && index > 0 && index < icons.Length && icons[index] != null)
            {
                __result = icons[index];
            }
        }

        /// <summary>The ring the player is wearing, or null.</summary>
        internal static ItemDrop.ItemData WornRing(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return null;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_equipped && IsRing(item))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>Whether the player is carrying any ring, worn or not.</summary>
        internal static bool HasRing(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return false;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsRing(item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether the player is wearing the ring.</summary>
        internal static bool Wearing(Player player)
        {
            return WornRing(player) != null;
        }

        /// <summary>The worn ring, while it has a colour.</summary>
        internal static ItemDrop.ItemData AwakeRing(Player player)
        {
            ItemDrop.ItemData worn = WornRing(player);
            return worn != null && Valid(ColourOf(worn)) ? worn : null;
        }

        /// <summary>The ring's colour, its growth and its uses, in the tooltip.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void Told(ItemDrop.ItemData item, ref string __result)
        {
            // Any failure in the tooltip is swallowed, so the game's own tooltip text is shown
            // unchanged.
            try
            {
                if (!IsRing(item))
                {
                    return;
                }
                int colour = ColourOf(item);
                string soul = Valid(colour)
                    ? Loc.T("lantern_ring_tooltip_colour", "<color=#" + ColorUtility.ToHtmlStringRGB(Tone(colour)) + ">" + NameOf(colour) + "</color>", ThemeOf(colour))
                    : Loc.T("lantern_ring_tooltip_asleep");
                string grown = LanternGrowth.Told(item);
                __result = __result + "\n\n" + soul + (grown.Length > 0 ? "\n" + grown : "") + Uses(item, colour);
            }
            catch (Exception)
            {
                // A tooltip is never worth an error.
            }
        }

        /// <summary>Its colour's powers and the ring's flight, each under their
        /// own key or its own reason for not working yet.</summary>
        private static string Uses(ItemDrop.ItemData item, int colour)
        {
            if (!Valid(colour))
            {
                return "";
            }
            var text = new System.Text.StringBuilder();
            LanternPower[] set = LanternPowers.On ? LanternPowers.SetOf(colour) : null;
            if (set != null)
            {
                // Slots beyond either the power set or the key list are skipped, so a set longer
                // than the keys never reads past LanternPowers.Keys.
                for (int slot = 0; slot < set.Length && slot < LanternPowers.Keys.Length; slot++)
                {
                    LanternPower power = set[slot];
                    if (power == null)
                    {
                        continue;
                    }
                    if (!LanternGrowth.Opened(item, slot))
                    {
                        text.Append("\n<color=#7f8a96>").Append(power.Name).Append(": ")
                            .Append(LanternGrowth.Locked(slot)).Append("</color>");
                    }
                    else
                    {
                        text.Append('\n').Append(power.Name).Append(": ").Append(LegendUse.Bound(
                            LanternPowers.Keys[slot],
                            power.Hold != null ? "legend_use_key_hold" : "legend_use_key"));
                    }
                }
            }
            if (FlightOn)
            {
                string held = LegendUse.Keys(FlightKey);
                // With no flight key bound, the text offers only the jump.
                text.Append('\n').Append(Loc.T("legend_use_ring_flight")).Append(": ")
                    .Append(held.Length == 0
                        ? Loc.T("legend_use_jump_only", LegendUse.Game("Jump"))
                        : Loc.T("legend_use_jump_air", held, LegendUse.Game("Jump")));
            }
            // Nothing to list gives no header at all.
            return text.Length == 0 ? "" :
                "\n<size=90%><color=#9fc8ff>" + Loc.T("legend_use_header") + "</color><color=#c9e4ff>"
                + text + "</color></size>";
        }

        /// <summary>
        /// A jump press mid-air while flying: two presses within <see cref="TapGap"/>
        /// ask to land, and return true. Presses just after the flight started count for nothing.
        /// </summary>
        internal static bool TapJump()
        {
            // Presses within TapGap of a powered start are ignored, so the press or hold that
            // started the flight cannot be read as the first half of a landing double tap. Any
            // refused press also clears the pending tap.
            if (!_mode || JumpLands == null || !JumpLands.Value || Time.time - _poweredAt < TapGap)
            {
                _tapAt = -10f;
                return false;
            }
            // A second press within 0.4 s lands; the tap clock resets so a third quick press
            // starts a fresh pair rather than landing again.
            if (Time.time - _tapAt <= TapGap)
            {
                _tapAt = -10f;
                _land = true;
                return true;
            }
            _tapAt = Time.time;
            return false;
        }

        /// <summary>Keep the fall height following the wearer, so the fall after a flight
        /// is measured from where it really began.</summary>
        internal static void LandSoft()
        {
            _soft = true;
        }

        /// <summary>End a flight entirely: the key turned off, or the ring came off.</summary>
        internal static void EndFlight()
        {
            _mode = false;
            _flew = false;
            _rising = false;
            _boosting = false;
            _soft = true;
        }

        /// <summary>Watch the flight keys and the attack keys once a frame.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void Listen(Player __instance)
        {
            // Only the local player reads keys, and only while flight is allowed.
            if (__instance != Player.m_localPlayer || !On || !FlightOn)
            {
                return;
            }
            try
            {
                if (Ui.Busy() || KeyActions.Typing() || __instance.IsDead())
                {
                    return;
                }
                // The toggle is only noted here; Step acts on it in the next fixed update and
                // clears it.
                if (FlightKey != null && Shortcuts.Down(FlightKey.Value) && WornRing(__instance) != null)
                {
                    _toggle = true;
                }
                // The swing's clock starts on any attack key.
                if (Keys.ButtonDown("Attack") || Keys.ButtonDown("JoyAttack") ||
                    Keys.ButtonDown("SecondaryAttack") || Keys.ButtonDown("JoySecondaryAttack"))
                {
                    _swingAt = Time.time;
                }
                // In the air, a jump press can start a flight or, doubled, land one.
                // Noted here, where the keys are read, ahead of the fixed update.
                if (!__instance.IsOnGround() && (Keys.ButtonDown("Jump") || Keys.ButtonDown("JoyJump")))
                {
                    _airJump = true;
                    // The tap is counted here, once per frame, because Update can see a ButtonDown
                    // that a fixed update between frames would miss or see twice.
                    TapJump();
                }
            }
            catch (Exception exception)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("Lantern Ring flight keys tripped up. This is only logged once. " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Lift and steer after the game's own physics have run, for the local player.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
        private static void Fly(Character __instance)
        {
            if (__instance != Player.m_localPlayer || !On)
            {
                return;
            }
            try
            {
                Step((Player)__instance);
                LetSwing((Player)__instance);
            }
            catch (Exception exception)
            {
                // Any failure grounds the wearer's flight state and logs once, so the player walks
                // as normal and the log is not flooded.
                _flew = false;
                _mode = false;
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("Lantern Ring flight tripped up, so you walk as normal. This is only logged once. " + exception);
                }
            }
        }

        /// <summary>Whether either key of a held pair is down, under any binding.</summary>
        private static bool Held(string key, string joy)
        {
            return Keys.Button(key) || Keys.Button(joy);
        }

        /// <summary>Start, hold and end a flight, once per physics update.</summary>
        private static void Step(Player player)
        {
            // The inventory sync and the worn-ring search run twice a second rather than every
            // physics tick.
            if (Time.time >= _checkAt)
            {
                _checkAt = Time.time + 0.5f;
                Sync(player);
                _worn = AwakeRing(player);
                // A worn ring without a colour asks the player to choose one.
                if (_worn == null && WornRing(player) != null
                    && ColourOf(player) == None)
                {
                    LanternQuiz.Ask(player);
                }
            }
            // Without the rigidbody nothing can be steered, so the flight ends.
            Rigidbody body = Body != null ? Body(player) : null;
            if (body == null)
            {
                EndFlight();
                return;
            }
            float dt = Time.fixedDeltaTime;

            // A launch from the ground does not count as grounded until it has run.
            bool grounded = player.IsOnGround() && Time.time >= _launchUntil || player.IsSwimming();

            // Dead, seated or teleporting: no flight, and nothing carried over.
            if (player.IsDead() || player.IsAttached() || player.IsTeleporting())
            {
                // EndFlight sets _soft, so it is cleared again here, along with any pending key
                // requests, so nothing fires after the player is seated or revived.
                EndFlight();
                _soft = false;
                _toggle = false;
                _airJump = false;
                _land = false;
                return;
            }
            // A power moving the wearer takes over this tick, with the fall start kept following
            // them so its landing does no fall damage.
            if (LanternPowers.Move(player, body, dt))
            {
                _soft = true;
                KeepSoft(player);
                return;
            }

            // Keys are not read while a window is open or the player is typing.
            bool input = !Ui.Busy() && !KeyActions.Typing();
            bool enabled = FlightOn && _worn != null;

            // The key switches flying on and off.
            if (_toggle)
            {
                _toggle = false;
                // Turning off powered flight leaves _flew set, so an airborne wearer falls into a
                // glide rather than a plain fall.
                if (_mode)
                {
                    _mode = false;
                    _boosting = false;
                }
                else if (enabled && LanternCharge.Has(player, Drain * 0.5f))
                {
                    _mode = true;
                    _flew = true;
                    _poweredAt = Time.time;
                    // Started from the ground, the flight begins with a jump.
                    if (player.IsOnGround())
                    {
                        Vector3 launch = body.linearVelocity;
                        // The launch keeps any faster upward speed and otherwise lifts at 7, so a
                        // ground start always rises.
                        launch.y = Mathf.Max(launch.y, 7f);
                        player.ForceJump(launch, false);
                        // 0.45 s is long enough for the forced jump to leave the ground; grounded
                        // is cleared by hand because it was worked out before this launch.
                        _launchUntil = Time.time + 0.45f;
                        grounded = false;
                    }
                }
                else if (enabled)
                {
                    LanternCharge.Flash();
                }
            }

            bool jumping = input && Held("Jump", "JoyJump");

            // A pending landing, which only counts while flying in the air.
            if (_land)
            {
                _land = false;
                if (_mode && !grounded)
                {
                    _mode = false;
                    _boosting = false;
                    _rising = false;
                    _airJump = false;
                    _jumpHeld = 0f;
                    _soft = true;
                }
            }

            // In the air, a jump press or a held jump starts a flight too.
            if (!grounded && enabled && !_mode)
            {
                _jumpHeld = jumping ? _jumpHeld + dt : 0f;
                // An air start asks for only a fifth of a second's drain, and needs either a press
                // or jump held past 0.35 s.
                if ((_airJump || _jumpHeld > 0.35f) && LanternCharge.Has(player, Drain * 0.2f))
                {
                    _mode = true;
                    _flew = true;
                    _poweredAt = Time.time;
                }
                else if (_airJump && jumping)
                {
                    LanternCharge.Flash();
                }
            }
            // An air press counts only on the tick it is seen.
            _airJump = false;

            // Back on the ground: the flight is over.
            if (grounded)
            {
                // EndFlight sets _soft, so it is cleared straight after: the ground has taken over
                // the fall check.
                if (_flew || _mode)
                {
                    EndFlight();
                }
                _flew = false;
                _rising = false;
                _soft = false;
                _jumpHeld = 0f;
                return;
            }

            if (_soft)
            {
                KeepSoft(player);
            }
            // Taking the ring off or disabling flight drops powered flight but leaves a glide.
            if (!enabled && _mode)
            {
                _mode = false;
            }
            if (!_mode && !_flew)
            {
                return;
            }

            bool holdingDown = input && Held("Crouch", "JoyCrouch");
            bool holdingFast = input && Held("Run", "JoyRun");
            Vector3 velocity = body.linearVelocity;
            Vector3 aim = MoveDir != null ? MoveDir(player) : Vector3.zero;
            aim.y = 0f;
            // A diagonal push can exceed length 1, and normalising keeps flight no faster sideways
            // than straight ahead.
            if (aim.sqrMagnitude > 1f)
            {
                aim.Normalize();
            }

            if (_mode)
            {
                // Speeding up means running while moving.
                bool boosting = holdingFast && aim.sqrMagnitude > 0.05f;
                // 2.5 is BoostCost, so a boost spends 3.5 times... no: the cost is Drain times 2.5
                // in all while boosting, so a drain of 2 spends 5 a second.
                float cost = Drain * (boosting ? 2.5f : 1f) * dt;
                if (!LanternCharge.Spend(player, cost, true))
                {
                    _mode = false;
                    _boosting = false;
                    _rising = false;
                    LanternCharge.Flash();
                }
                else
                {
                    _flew = true;
                    _boosting = boosting;
                    float speed = boosting ? FlySpeed * BoostSpeed : FlySpeed;
                    float rise = 0f;
                    if (jumping)
                    {
                        rise += Rise;
                    }
                    if (holdingDown)
                    {
                        // Diving falls 1.3 times as fast as climbing, and holding both gives -1.8
                        // net.
                        rise -= Rise * 1.3f;
                    }
                    // Speeding up climbs or dives toward where the camera looks.
                    if (boosting && GameCamera.instance != null)
                    {
                        Vector3 look = GameCamera.instance.transform.forward;
                        // Boosting while looking straight up adds 9 * 2.3 * 0.8 = 16.56 to the
                        // rise.
                        rise += look.y * speed * 0.8f;
                    }
                    // Rising means a climb over 1, so drift from the camera barely counts.
                    _rising = rise > 1f;

                    float steer = boosting ? Steer * 1.6f : Steer;

                    // Gravity is cancelled while flying; the climb moves toward the wanted rise.
                    velocity.y = Mathf.MoveTowards(velocity.y, rise, RiseAccel * dt)
                        - Physics.gravity.y * dt;
                    velocity.x = Mathf.MoveTowards(velocity.x, aim.x * speed, steer * dt);
                    velocity.z = Mathf.MoveTowards(velocity.z, aim.z * speed, steer * dt);
                    body.linearVelocity = velocity;
                    KeepSoft(player);
                    return;
                }
            }

            // Gliding: long, shallow falls steered with the keys.
            _rising = false;
            _boosting = false;
            // While gliding, a fall faster than GlideFall is capped at -GlideFall, with this
            // tick's gravity pre-cancelled so the game's own gravity step leaves it there; a
            // slower fall or a climb is left as it is. With gravity -9.81 and dt 0.02 this sets
            // -2.5 + 0.196 = -2.304.
            velocity.y = velocity.y <= -GlideFall ? -GlideFall - Physics.gravity.y * dt : velocity.y;
            velocity.x = Mathf.MoveTowards(velocity.x, aim.x * GlideSpeed, Steer * dt);
            velocity.z = Mathf.MoveTowards(velocity.z, aim.z * GlideSpeed, Steer * dt);
            body.linearVelocity = velocity;
            KeepSoft(player);
        }

        /// <summary>Whether the wearer is flying and swinging a weapon in the air:
        /// the attack itself, or a short while after an attack key was pressed.</summary>
        internal static bool SwingsInAir(Player player)
        {
            // A swing counts for the attack itself or 0.6 s after the key, covering the gap before
            // the game reports the attack.
            return _flew && player != null && !player.IsOnGround() && !player.IsSwimming()
                && (player.InAttack() || Time.time - _swingAt < SwingHoldAfter);
        }

        /// <summary>Keep the player's sync animator off the falling flag during a
        /// swing in flight, so the wearer does not curl into the falling pose.</summary>
        private static void LetSwing(Player player)
        {
            if (Anim == null || !SwingsInAir(player))
            {
                return;
            }
            ZSyncAnimation animator = Anim(player);
            if (animator != null)
            {
                animator.SetBool(FallingHash, false);
            }
        }

        /// <summary>Keep the game's fall start under a drifting wearer, so its own
        /// fall-damage check measures from where the fall really began.</summary>
        private static void KeepSoft(Player player)
        {
            if (AirFrom != null)
            {
                // Setting the fall start to the current height each tick means a landing measures
                // only the fall from the last tick's height.
                AirFrom(player) = player.transform.position.y;
            }
        }

        /// <summary>Internal colour names, in colour order.</summary>
        internal static readonly string[] Names = { "Green", "Yellow", "Red", "Blue", "Orange", "Violet", "White" };

        /// <summary>Each colour's own hue, used for the light and for lit particles.</summary>
        internal static readonly Color[] Tones =
        {
            new Color(0.25f, 1f, 0.4f, 1f),
            new Color(1f, 0.82f, 0.12f, 1f),
            new Color(1f, 0.16f, 0.1f, 1f),
            new Color(0.17f, 0.6f, 1f, 1f),
            new Color(1f, 0.5f, 0.06f, 1f),
            new Color(0.78f, 0.28f, 1f, 1f),
            new Color(1f, 0.94f, 0.78f, 1f),
        };

        /// <summary>The colourless gem before the ring has a colour.</summary>
        internal static readonly Color Unwoken = new Color(0.50f, 0.54f, 0.60f, 1f);

        /// <summary>The game's gems the ring can be cloned from, in order of preference.</summary>
        private static readonly string[] Sources = { "Ruby", "AmberPearl", "Amber", "Crystal" };

        /// <summary>
        /// Each of these is null if the field cannot be found, and every use checks for that before
        /// calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            SafeAccess.FieldRef<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> AirFrom =
            SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir =
            SafeAccess.FieldRef<Character, Vector3>("m_moveDir");
        // The sync animator the swing holds off its falling flag, and the hash that flag runs on.
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Anim =
            SafeAccess.FieldRef<Character, ZSyncAnimation>("m_zanim");
        private static readonly int FallingHash = ZSyncAnimation.GetHash("falling");
        /// <summary>When the last attack key was pressed, for the swing's clock.</summary>
        private static float _swingAt = -10f;
        /// <summary>How long after an attack key press a swing still counts.</summary>
        private const float SwingHoldAfter = 0.6f;

        private static float _tapAt = -10f;
        private static float _poweredAt = -10f;
    }
}
