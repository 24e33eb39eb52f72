/*
 * Drives the new-player guide: a delayed centre-screen welcome that counts the enabled features,
 * one-time hints while playing, and the ordered list of summary cards that describes the server's
 * setup. A Harmony postfix on the local player's first spawn schedules the welcome, and a prefix
 * on ZNet shutdown clears all session state. Tick runs on a half-second timer and either delivers
 * the due welcome or tries the hints in a fixed priority order; both go through the Shown set, so
 * each hint id appears at most once until shutdown. Cards checks every feature setting, adds a
 * card for each one that is on, and records that feature's settings as covered. A final leftovers
 * card lists synced settings that differ from their defaults and that no feature covered; this
 * text is cached until a settings event, a language change or a new covered count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content
{
    // Two helpers for new players: a first-join summary of what the server offers, and a
    // light touch nudge while you play. The nudge block is fully optional. Everything here
    // only changes display.
    [HarmonyPatch]
    internal static class Guide
    {
        // One summary card per enabled feature or change worth a new player knowing about.
        //  Feature: false for informational cards that the welcome does not count.
        internal sealed class Card
        {
            /// <summary>
            /// Title and Body hold finished display text, already passed through Loc, so anything
            /// that reads a card shows them as they are.
            /// </summary>
            public string Title;
            public string Body;
            public bool Feature;
        }

        /// <summary>
        /// Set once the welcome has been scheduled for this session, so a respawn after death does
        /// not schedule it again; only OnShutdown sets it back to false.
        /// </summary>
        private static bool _welcomed;
        /// <summary>
        /// Unscaled time before which Tick does nothing. It uses unscaled time so the half-second
        /// rhythm does not depend on the game's time scale.
        /// </summary>
        private static float _nextCheck;
        // Hints already shown; cleared when leaving a world.
        private static readonly HashSet<string> Shown =
            new HashSet<string>(StringComparer.Ordinal);
        // When the welcome is due, a few seconds after the local player spawns; -1 when none is pending.
        private static float _welcomeAt = -1f;
        internal static bool SeenThisSession;
        // Best-effort lookup used only to see whether a vagon is nearby for the hitch hint, so a
        // game build that names this differently just skips that hint.
        private static readonly FieldInfo Carts =
            AccessTools.Field(typeof(Vagon), "m_instances");

        // Checked twice a second, on its own timer rather than every frame. Order: welcome first
        // if due, then one nudge at a time.
        internal static void Tick()
        {
            // Throttle: calls that arrive before the next check time return at once.
            if (Time.unscaledTime < _nextCheck)
            {
                return;
            }
            // The next check time is set before any of the early exits below, so a dead player, a
            // missing player or a busy UI still waits a full half second before the next attempt.
            _nextCheck = Time.unscaledTime + 0.5f;

            // Hints and the welcome read the local player, so nothing runs before that player
            // exists or while they are dead.
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                return;
            }

            // While Ui.Busy() reports true, neither the welcome nor any hint is shown. A welcome
            // that is already due stays pending, because _welcomeAt is only cleared once the
            // welcome is delivered.
            if (Ui.Busy())
            {
                return;
            }

            // -1 marks that no welcome is pending, and a scheduled time is always the spawn time
            // plus 4, which is above zero. The pending mark is cleared before Welcome runs, so the
            // welcome is attempted only once even if Welcome itself decides not to show anything.
            // The early return keeps a hint from appearing in the same check as the welcome.
            if (_welcomeAt > 0f && Time.unscaledTime >= _welcomeAt)
            {
                _welcomeAt = -1f;
                Welcome(player);
                return;
            }

            // A missing or false ShowFeatureHints setting turns off every contextual hint, but the
            // welcome above still runs.
            if (Plugin.ShowFeatureHints == null || !Plugin.ShowFeatureHints.Value)
            {
                return;
            }
            // An exception thrown while hints are worked out is logged as a warning with its
            // message and is not passed up, so one failing lookup cannot break the timer; the next
            // check half a second later tries again.
            try
            {
                Hints(player);
            }
            catch (Exception ex)
            {
                Shown.Add("broken");
                Plugin.Log.LogWarning("Feature hints tripped up: " + ex.Message);
            }
        }

        // The welcome is scheduled once per session, a few seconds after the local player
        // first spawns.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void AfterSpawn(Player __instance)
        {
            // Only the local player's spawn counts. Other players' Player objects also run
            // OnSpawned, and without this check another player's arrival could schedule the
            // welcome.
            if (__instance == null || __instance != Player.m_localPlayer || _welcomed)
            {
                return;
            }
            _welcomed = true;
            // The welcome is due four seconds after the spawn; Tick shows it on its first check at
            // or after that time. For example, a spawn at 100.0 gives 104.0, and a check at 104.2
            // delivers it.
            _welcomeAt = Time.unscaledTime + 4f;
        }

        /// <summary>
        /// Runs before ZNet.Shutdown, so leaving a world resets the welcome flag, drops any pending
        /// welcome and forgets every hint shown. The next world joined in the same run of the game
        /// is then treated as a fresh session.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void OnShutdown()
        {
            _welcomed = false;
            _welcomeAt = -1f;
            Shown.Clear();
        }

        // A short centre message counting the enabled features, with a pointer at where to read
        // the details.
        private static void Welcome(Player player)
        {
            // With ShowGuideHint missing or off, the welcome is skipped entirely, and Tick has
            // already cleared the pending time, so it is not retried later in the session.
            if (Plugin.ShowGuideHint == null || !Plugin.ShowGuideHint.Value)
            {
                return;
            }
            // The count comes from the same card list the guide shows, without the leftovers card
            // and without informational cards. Zero enabled features means there is nothing to
            // announce.
            int count = FeatureCount();
            if (count <= 0)
            {
                return;
            }
            // A connection that has ZNet but is not the server gets the server wording. A host, a
            // local world, or a missing ZNet instance gets the world wording.
            bool onClient = ZNet.instance != null && !ZNet.instance.IsServer();
            // Points the reader at the leaderboard key when one is bound. Otherwise it points at
            // the admin panel key, and if that is unbound too it uses a generic localized phrase,
            // so the text always names some place to look.
            string board = KeyText(Plugin.LeaderboardKey);
            string howToLook =
                board != null
                    ? Loc.T("guide_how_board", board)
                    : Loc.T("guide_how_panel",
                            KeyText(Plugin.AdminPanelKey) ?? Loc.T("guide_admin_key_fallback"));
            // Loc.Plural receives the count so the message can agree with it. The how-to-look
            // phrase is passed as an extra argument for the localized text to place.
            string text = Loc.Plural(onClient ? "guide_welcome_server" : "guide_welcome_world",
                                     count, howToLook);
            player.Message(MessageHud.MessageType.Center, text);
        }

        // Nudges triggered by the held item, build mode or what you look at, each shown once
        // per session.
        private static void Hints(Player player)
        {
            // The build tool is recognised by the name of its piece table, not by the item itself.
            // An empty string is kept when any link in the chain is missing, so the substring
            // checks below just fail instead of throwing.
            string itemName = "";
            ItemDrop.ItemData right = GameAccess.RightItem(player);
            if (right != null && right.m_shared != null && right.m_shared.m_buildPieces != null)
            {
                itemName = right.m_shared.m_buildPieces.name ?? "";
            }
            // All three tool flags need place mode. Holding a hammer without the build menu open,
            // for example in combat, never triggers a building hint.
            bool building = player.InPlaceMode();
            // Names are matched case-insensitively by substring, so any piece table whose name
            // contains "Hammer", "Hoe" or "Cultivator" counts. The cultivator drives both the
            // planting hint and the terrain hint, while the hoe drives only the terrain hint.
            bool buildTool = building && itemName.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0;
            bool plantTool = building && itemName.IndexOf("Hoe", StringComparison.OrdinalIgnoreCase) >= 0;
            bool growTool = building && itemName.IndexOf("Cultivator", StringComparison.OrdinalIgnoreCase) >= 0;

            // One hint per check at most; the area hints come first.
            if (buildTool && !Shown.Contains(AreaSize.HintId(AreaSize.Kind.Build))
                          && AreaSize.Allowed(AreaSize.Kind.Build)
                          && Tell(player, AreaSize.HintId(AreaSize.Kind.Build),
                                  AreaSize.Hint(AreaSize.Kind.Build)))
            {
                return;
            }
            // Each condition first checks Shown so that AreaSize.Hint text is not built for an id
            // that was already shown. Tell checks again and records the id. A hint that is not
            // allowed falls through to the next candidate without using up this check.
            if (growTool && !Shown.Contains(AreaSize.HintId(AreaSize.Kind.Planting))
                         && AreaSize.Allowed(AreaSize.Kind.Planting)
                         && Tell(player, AreaSize.HintId(AreaSize.Kind.Planting),
                                 AreaSize.Hint(AreaSize.Kind.Planting)))
            {
                return;
            }
            // Terrain is last of the area hints. A cultivator user who has already seen the
            // planting hint sees this one on a later check, never in the same one, because each
            // successful Tell returns at once.
            if ((plantTool || growTool) && !Shown.Contains(AreaSize.HintId(AreaSize.Kind.Terrain))
                                        && AreaSize.Allowed(AreaSize.Kind.Terrain)
                                        && Tell(player, AreaSize.HintId(AreaSize.Kind.Terrain),
                                                AreaSize.Hint(AreaSize.Kind.Terrain)))
            {
                return;
            }

            // Guide precision belongs to building, not to combat or simply holding the tool.
            string gridKey = building && !Shown.Contains("grid") ? KeyText(Plugin.WorldGridKey) : null;
            // The grid hint needs place mode, a bound grid key and the grid feature switched on.
            // gridKey is left null once "grid" has been shown, which also skips the key lookup.
            if (building && gridKey != null && Plugin.WorldGridEnabled != null && Plugin.WorldGridEnabled.Value
                && Tell(player, "grid", Loc.T("guide_hint_grid", gridKey)))
            {
                return;
            }
            // Depends only on the build camera being active, not on the held tool. If the camera
            // key is unbound, a generic localized phrase stands in for it.
            if (BuildCamera.Active && !Shown.Contains("camera"))
            {
                if (Tell(player, "camera",
                         Loc.T("guide_hint_camera", KeyText(Plugin.BuildCameraKey) ?? Loc.T("guide_the_key"))))
                {
                    return;
                }
            }

            // The portal hint shows while looking at a portal with the destination picker on.
            if (Plugin.PortalDestinationPicker != null && Plugin.PortalDestinationPicker.Value
                && !Shown.Contains("portal"))
            {
                // GetComponentInParent matches the portal's own object and any child of it, so
                // looking at any part of a portal model counts.
                GameObject hovered = player.GetHoverObject();
                if (hovered != null && hovered.GetComponentInParent<TeleportWorld>() != null
                    && Tell(player, "portal", Loc.T("guide_hint_portal", PortalKeys())))
                {
                    return;
                }
            }
            // Legend hints apply only while supporter legendaries can appear in loot.
            if (!Shown.Contains("legend") && SupporterLegendaries.Loot)
            {
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                // A bare hand has no weapon, and SupporterLegendaries.Of decides whether the
                // weapon's shared data has a Legend entry. A null result means the held item is
                // not one of them.
                Legend styled = weapon == null ? null : SupporterLegendaries.Of(weapon.m_shared);
                string turnKey = KeyText(LegendForms.TurnKey);
                // Besides a bound turn key and a Bar, the legend must have either a Form or a Bar
                // whose Release is exactly "hold_key". Other legends never produce this hint.
                if (styled != null && turnKey != null && styled.Bar != null
                    && (styled.Form != null || styled.Bar.Release == "hold_key")
                    && Tell(player, "legend",
                            Loc.T("guide_hint_legend", SupporterLegendaries.NameOf(styled), turnKey)))
                {
                    return;
                }
            }

            // The cart hint comes last. It needs a bound hitch key, the hitch feature switched on
            // and a cart within range. Tell's return value is not used here because no later hint
            // could be skipped.
            string hitchKey = Shown.Contains("cart") ? null : KeyText(Plugin.CartHitchKey);
            if (hitchKey != null && Plugin.CartHitchEnabled != null && Plugin.CartHitchEnabled.Value
                && !Shown.Contains("cart") && CartNear(player))
            {
                Tell(player, "cart", Loc.T("guide_hint_cart", hitchKey));
            }
        }

        /// <summary>
        /// Lets other code record a hint id as already seen, so Tell will not show it this session.
        /// Returns true only when the id was not there before; the set is cleared on shutdown.
        /// </summary>
        internal static bool MarkShown(string id)
        {
            return Shown.Add(id);
        }

        // Shows a hint once per session; false if it was already shown.
        private static bool Tell(Player player, string id, string text)
        {
            // HashSet.Add returns false for an id that is already present. That one call both
            // checks the id and records it, so a second Tell with the same id shows nothing and
            // returns false.
            if (!Shown.Add(id))
            {
                return false;
            }
            player.Message(MessageHud.MessageType.Center, text);
            return true;
        }

        // Whether any cart is within the hitch range; false while the cart list can't be read.
        private static bool CartNear(Player player)
        {
            // The vagon list is read by reflection from a static field, hence the null target. If
            // the field was not found, or its value is not an IList, the method returns false and
            // the cart hint stays hidden.
            if (Carts == null || !(Carts.GetValue(null) is System.Collections.IList vagons))
            {
                return false;
            }
            // The hitch range setting is clamped to between 2 and 10 metres, and 5 is used when
            // the setting is missing. For example, a setting of 12 gives 10, and 1 gives 2.
            float range = Plugin.CartHitchRange != null
                ? Mathf.Clamp(Plugin.CartHitchRange.Value, 2f, 10f) : 5f;
            // Distances are compared squared to avoid a square root per cart. With range 5 the
            // limit is 25, so a cart offset by (3, 0, 4) has a sqrMagnitude of exactly 25 and
            // counts as near, because the test is <=.
            float squared = range * range;
            Vector3 position = player.transform.position;
            foreach (object instance in vagons)
            {
                Vagon vagon = instance as Vagon;
                // Entries that are not Vagon instances, or that Unity reports as destroyed, are
                // skipped rather than failing the loop.
                if (vagon != null
                    && (vagon.transform.position - position).sqrMagnitude <= squared)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null both when there is no setting and when its main key is KeyCode.None.
        /// Callers treat null as unbound: they either drop the card or hint, or substitute a
        /// localized fallback.
        /// </summary>
        internal static string KeyText(ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null || entry.Value.MainKey == KeyCode.None)
            {
                return null;
            }
            // The shortcut's own ToString text is what appears in hints and cards, so it shows
            // whatever form KeyboardShortcut gives for the main key and any modifiers.
            return entry.Value.ToString();
        }

        // The keys that open the destination picker, for wording the hint and the card.
        private static string PortalKeys()
        {
            // With the picker set to open on plain use, the key shown is E; otherwise it is Shift
            // + E. A missing setting counts as off.
            return Plugin.PortalPickerOnUse != null && Plugin.PortalPickerOnUse.Value
                ? "E" : "Shift + E";
        }

        /// <summary>
        /// Three overloads of the same rule, one for each setting wrapper type: a null setting
        /// reads as off, so a missing entry never throws and never turns a card on.
        /// </summary>
        private static bool On(Synced<bool> setting)
        {
            return setting != null && setting.Value;
        }

        private static bool On(PlayerOption<bool> setting)
        {
            return setting != null && setting.Value;
        }

        private static bool On(ConfigEntry<bool> setting)
        {
            return setting != null && setting.Value;
        }

        // How many feature cards the welcome counts.
        internal static int FeatureCount()
        {
            // Counts only cards whose Feature flag is true. Informational cards, such as the
            // unbound stack keys card or the tutorial card, do not add to the welcome number.
            int count = 0;
            // Passing false skips the leftovers lookup. The whole card list, including its covered
            // set, is still built on every call.
            foreach (Card card in Cards(false))
            {
                if (card.Feature)
                {
                    count++;
                }
            }
            return count;
        }

        // The cards in the order they appear. `numbers` adds the card listing other changed
        // server settings; the welcome count leaves it out.
        internal static List<Card> Cards(bool numbers = true)
        {
            // Each block below follows the same order: Cover the feature's settings, then test
            // whether the feature is on, then Add a card. Covering happens whether or not the card
            // is added, so a feature that is switched off still keeps its settings off the
            // leftovers line.
            List<Card> cards = new List<Card>();
            // Ordinal set of setting keys already explained by a card. It is passed to
            // CachedNumbers at the end, and its size is part of that cache's key.
            HashSet<string> covered = new HashSet<string>(StringComparer.Ordinal);
            // The three area cards share one key description; when AreaSize.Keys() returns null,
            // localized "unset" text is used instead.
            string areaKeys = AreaSize.Keys() ?? Loc.T("guide_area_keys_unset");
            // The build card's title carries the largest allowed width and length from AreaSize.
            // When AreaSize.SideKey() is not null it is appended to the body after a space.
            Cover(covered, Plugin.BuildAreaWidth, Plugin.BuildAreaLength);
            if (AreaSize.Allowed(AreaSize.Kind.Build))
            {
                Add(cards, Loc.T("guide_build_title",
                                 AreaSize.MaxWidth(AreaSize.Kind.Build),
                                 AreaSize.MaxLength(AreaSize.Kind.Build)),
                    Loc.T("guide_build_body", areaKeys)
                    + (AreaSize.SideKey() != null ? " " + AreaSize.SideKey() : ""));
            }

            Cover(covered, Plugin.TerrainAreaWidth, Plugin.TerrainAreaLength);
            if (AreaSize.Allowed(AreaSize.Kind.Terrain))
            {
                Add(cards, Loc.T("guide_terrain_title",
                                 AreaSize.MaxWidth(AreaSize.Kind.Terrain),
                                 AreaSize.MaxLength(AreaSize.Kind.Terrain)),
                    Loc.T("guide_terrain_body", areaKeys));
            }

            Cover(covered, Plugin.PlantingRowLength, Plugin.PlantingRowWidth);
            if (AreaSize.Allowed(AreaSize.Kind.Planting))
            {
                Add(cards, Loc.T("guide_planting_title",
                                 AreaSize.MaxWidth(AreaSize.Kind.Planting),
                                 AreaSize.MaxLength(AreaSize.Kind.Planting)),
                    Loc.T("guide_planting_body", areaKeys));
            }

            Cover(covered, Plugin.PlantAnythingEnabled);
            if (On(Plugin.PlantAnythingEnabled))
            {
                Add(cards, Loc.T("guide_plant_title"), Loc.T("guide_plant_body"));
            }

            // The radius setting is covered here, but the title shows Harvest.Reach() instead,
            // with at most one decimal and an invariant culture. For example, 3 shows as "3" and
            // 2.5 as "2.5".
            Cover(covered, Harvest.Bulk, Harvest.Radius);
            if (On(Harvest.Bulk))
            {
                Add(cards,
                    Loc.T("plant_guide_harvest_title",
                          Harvest.Reach().ToString("0.#", CultureInfo.InvariantCulture)),
                    Loc.T("plant_guide_harvest_body"));
            }
            Cover(covered, Harvest.Replant);
            if (On(Harvest.Replant))
            {
                Add(cards, Loc.T("plant_guide_replant_title"), Loc.T("plant_guide_replant_body"));
            }
            Cover(covered, SeedBed.Enabled);
            if (On(SeedBed.Enabled))
            {
                Add(cards, Loc.T("plant_guide_seedbed_title"), Loc.T("plant_guide_seedbed_body"));
            }

            // Crops growing anywhere supersedes the extra biome list, so the list is mentioned
            // only while that switch is off and the list is not empty.
            Cover(covered, Plugin.CropsGrowAnywhere, Plugin.ExtraCropBiomes);
            // The crops-anywhere switch wins over the extra biome list. The list's value is
            // trimmed before the emptiness test, so a value of only spaces counts as empty and
            // adds no card.
            if (On(Plugin.CropsGrowAnywhere))
            {
                Add(cards, Loc.T("guide_crops_anywhere_title"), Loc.T("guide_crops_anywhere_body"));
            }
            else if (Plugin.ExtraCropBiomes != null
                     && !string.IsNullOrEmpty((Plugin.ExtraCropBiomes.Value ?? "").Trim()))
            {
                Add(cards, Loc.T("guide_crops_more_title"),
                    Loc.T("guide_crops_more_body", Plugin.ExtraCropBiomes.Value.Trim()));
            }

            Cover(covered, Plugin.BuildCameraAllowed, Plugin.BuildCameraPlacement,
                  Plugin.BuildCameraReach, Plugin.BuildCameraDistance, Plugin.BuildCameraSpeed);
            // Camera and plans cards need both the feature switch and a bound key; with either one
            // missing the card is left out.
            string cameraKey = KeyText(Plugin.BuildCameraKey);
            if (On(Plugin.BuildCameraAllowed) && cameraKey != null)
            {
                string placing = On(Plugin.BuildCameraPlacement) ? Loc.T("guide_camera_placing") : "";
                Add(cards, Loc.T("guide_camera_title"),
                    Loc.T("guide_camera_body", cameraKey, placing));
            }
            Cover(covered, Plugin.BuilderPlansEnabled);
            string planKey = KeyText(Plugin.PlanModeKey);
            if (On(Plugin.BuilderPlansEnabled) && planKey != null)
            {
                Add(cards, Loc.T("guide_plans_title"), Loc.T("guide_plans_body", planKey));
            }

            Cover(covered, Blueprints.Enabled, Blueprints.MaxPieces);
            if (On(Blueprints.Enabled))
            {
                Add(cards, Loc.T("blueprints_guide_title"),
                    Loc.T("blueprints_guide_body",
                          KeyText(Blueprints.SelectKey) ?? Loc.T("blueprints_guide_nokey"),
                          Blueprints.MaxPieces.Value));
            }

            // Unlike the cards around it, the copy card is shown even with no key bound, using
            // localized no-key text. Its wording also depends on FreeBuilding: the free variant
            // when that is on, the known variant otherwise.
            Cover(covered, HammerCopy.Enabled);
            string copyKey = KeyText(HammerCopy.Key);
            // The copy key is read before the switch test, but it is only used when the card is
            // built.
            if (On(HammerCopy.Enabled))
            {
                Add(cards, Loc.T("blueprints_copy_guide_title"),
                    Loc.T("blueprints_copy_guide_body",
                          copyKey ?? Loc.T("blueprints_copy_guide_nokey"),
                          On(Plugin.FreeBuilding)
                              ? Loc.T("blueprints_copy_guide_free")
                              : Loc.T("blueprints_copy_guide_known")));
            }

            Cover(covered, Plugin.WorldGridEnabled);
            string gridKeyText = KeyText(Plugin.WorldGridKey);
            if (On(Plugin.WorldGridEnabled) && gridKeyText != null)
            {
                Add(cards, Loc.T("guide_grid_title"), Loc.T("guide_grid_body", gridKeyText));
            }
            Cover(covered, Plugin.TargetSnapPointsEnabled);
            string targetKey = KeyText(Plugin.TargetSnapPointKey);
            if (On(Plugin.TargetSnapPointsEnabled) && targetKey != null)
            {
                Add(cards, Loc.T("newest_guide_target_title"),
                    Loc.T("newest_guide_target_body", targetKey));
            }
            Cover(covered, Plugin.ExcavationEnabled, Plugin.ExcavationMaxSize);
            string digKey = KeyText(Plugin.ExcavationKey);
            if (Excavation.Allowed && digKey != null)
            {
                Add(cards, Loc.T("guide_dig_title"),
                    Loc.T("guide_dig_body", digKey,
                          Mathf.RoundToInt(Plugin.ExcavationMaxSize.Value)));
            }
            Cover(covered, Plugin.PortalDestinationPicker);
            if (On(Plugin.PortalDestinationPicker))
            {
                Add(cards, Loc.T("guide_picker_title"), Loc.T("guide_picker_body", PortalKeys()));
            }
            Cover(covered, Plugin.TieredPortalsEnabled, Plugin.PortalsCarryEverything,
                  Plugin.SilverPortalFollowsItsTier);
            // The carry all switch is the bigger change, so it replaces the tier note in the
            // guide rather than adding to it: a player reads one of the two, not both.
            if (On(Plugin.PortalsCarryEverything))
            {
                Add(cards, Loc.T("guide_carry_title"), Loc.T("guide_carry_body"));
            }
            else if (On(Plugin.TieredPortalsEnabled))
            {
                Add(cards, Loc.T("guide_tiered_title"), Loc.T("guide_tiered_body"));
                if (On(Plugin.SilverPortalFollowsItsTier))
                {
                    Add(cards, Loc.T("guide_silvertier_title"), Loc.T("guide_silvertier_body"));
                }
            }

            Cover(covered, Plugin.TamesFollowThroughPortals);
            if (On(Plugin.TamesFollowThroughPortals))
            {
                Add(cards, Loc.T("guide_tames_title"), Loc.T("guide_tames_body"));
            }

            // One Cover call takes the whole portal travel group, including settings that never
            // get a card of their own, such as the travel radius or the creature limit. None of
            // them can appear on the leftovers line.
            Cover(covered, Plugin.TamesThroughPortals, Plugin.PortalTravelRadius,
                  Plugin.PortalCreatureLimit, Plugin.PortalsTakeWolves,
                  Plugin.PortalsTakeBoars, Plugin.PortalsTakeLox,
                  Plugin.CreaturesLeftAtPortals, Plugin.PortalToll,
                  Plugin.PortalTollFreeItems, Plugin.ItemsPortalsNeverCarry,
                  Plugin.CartsThroughPortals, Plugin.EnemiesAtPortals,
                  Plugin.PortalPerksFollowTiers, Plugin.FasterPortalTravel,
                  Plugin.PortalStations, Plugin.TravelStoneCooldown);
            if (On(Plugin.PortalPerksFollowTiers))
            {
                Add(cards, Loc.T("portals_guide_perks_title"), Loc.T("portals_guide_perks_body"));
            }
            if (On(Plugin.CartsThroughPortals))
            {
                Add(cards, Loc.T("portals_guide_carts_title"),
                    Loc.T("portals_guide_carts_body"));
            }
            // Enemy behaviour is chosen by exact, case-sensitive string match. Any mode other than
            // these two adds no card. The block card shows PortalTravel.Radius rounded to whole
            // metres.
            if (PortalTravel.EnemyMode == "Block the portal")
            {
                Add(cards, Loc.T("portals_guide_block_title"),
                    Loc.T("portals_guide_block_body", Mathf.RoundToInt(PortalTravel.Radius)));
            }
            else if (PortalTravel.EnemyMode == "Come through")
            {
                Add(cards, Loc.T("portals_guide_chase_title"), Loc.T("portals_guide_chase_body"));
            }
            if (Plugin.PortalToll != null && Plugin.PortalToll.Value > 0)
            {
                Add(cards, Loc.T("portals_guide_toll_title"),
                    Loc.T("portals_guide_toll_body", Plugin.PortalToll.Value));
            }
            if (Plugin.FasterPortalTravel != null && Plugin.FasterPortalTravel.Value != "Off")
            {
                Add(cards, Loc.T("portals_guide_fast_title"), Loc.T("portals_guide_fast_body"));
            }
            // The stations card needs tiered portals as well, since the stations are described in
            // tier terms. The stone card falls back to 15 when the cooldown setting is missing.
            if (PortalTravel.StationsOn && On(Plugin.TieredPortalsEnabled))
            {
                Add(cards, Loc.T("portals_guide_stations_title"),
                    Loc.T("portals_guide_stations_body"));
            }
            if (PortalTravel.StoneOn)
            {
                Add(cards, Loc.T("portals_guide_stone_title"),
                    Loc.T("portals_guide_stone_body",
                          Plugin.TravelStoneCooldown != null
                              ? Plugin.TravelStoneCooldown.Value : 15));
            }

            Cover(covered, Plugin.AllTamesCanFollow);
            if (On(Plugin.AllTamesCanFollow))
            {
                Add(cards, Loc.T("rest_guide_alltames_title"), Loc.T("rest_guide_alltames_body"));
            }
            Cover(covered, Plugin.TamesEatFromChests, Plugin.TamePantryRange);
            if (On(Plugin.TamesEatFromChests))
            {
                Add(cards, Loc.T("pets_guide_pantry_title"),
                    Loc.T("pets_guide_pantry_body",
                          Mathf.RoundToInt(TamePantry.Range())));
            }

            Cover(covered, Plugin.CartHitchEnabled, Plugin.CartHitchRange);
            string hitchKey = KeyText(Plugin.CartHitchKey);
            if (On(Plugin.CartHitchEnabled) && hitchKey != null)
            {
                Add(cards, Loc.T("guide_hitch_title"), Loc.T("guide_hitch_body", hitchKey));
            }

            Cover(covered, Plugin.MountsEnabled);
            if (On(Plugin.MountsEnabled))
            {
                Add(cards, Loc.T("mounts_guide_title"),
                    Loc.T("mounts_guide_body", KeyText(Plugin.MountWhistleKey) ?? "Mount whistle key"));
            }

            Cover(covered, Plugin.TamingRopesEnabled, TamingRope.Tiers);
            if (On(Plugin.TamingRopesEnabled))
            {
                string ropeText = Loc.T("mounts_guide_rope_body");
                if (TamingRope.TiersOn)
                {
                    ropeText += " " + Loc.T("mounts_guide_rope_tiers");
                }
                Add(cards, Loc.T("mounts_guide_rope_title"), ropeText);
            }

            Cover(covered, Plugin.CompanionsEnabled, Plugin.CompanionLevelsEnabled,
                  Plugin.CompanionXpMultiplier, Plugin.CompanionMaxLevel, Plugin.CompanionGearByLevel,
                  Plugin.GathererStacksOntoMatchingChests);
            if (On(Plugin.CompanionsEnabled))
            {
                // The companion body grows by adding sentences: level details only when levels are
                // enabled, then kept-levels and gear notes nested inside that, and the stacking
                // note separately. A missing limit setting falls back to 1.
                int limit = Plugin.CompanionLimit != null ? Plugin.CompanionLimit.Value : 1;
                string companionText = Loc.T("guide_companions_body", limit);
                if (On(Plugin.CompanionLevelsEnabled))
                {
                    companionText += " " + Loc.T("guide_companions_levels", CompanionLevels.MaxLevel);
                    if (CompanionLevels.Keep)
                    {
                        companionText += " " + Loc.T("guide_companions_kept");
                    }
                    if (On(Plugin.CompanionGearByLevel))
                    {
                        companionText += " " + Loc.T("guide_companions_gear");
                    }
                }
                if (On(Plugin.GathererStacksOntoMatchingChests))
                {
                    companionText += " " + Loc.T("guide_companions_stacking");
                }

                Add(cards, Loc.T("guide_companions_title"), companionText);
            }

            Cover(covered, Plugin.FeederRange, Plugin.CompanionFoodDurationMultiplier);
            // The feeder card shares the companions switch, and so appears exactly when the
            // companion card does. Its own settings are covered separately.
            if (On(Plugin.CompanionsEnabled))
            {
                // The feeder range is clamped to between 5 and 50 and rounded, with 20 when the
                // setting is missing. For example, 60 shows as 50 and 12.4 as 12.
                int feederRange = Plugin.FeederRange != null
                    ? Mathf.RoundToInt(Mathf.Clamp(Plugin.FeederRange.Value, 5f, 50f)) : 20;
                Add(cards, Loc.T("guide_feeder_title"), Loc.T("guide_feeder_body", feederRange));
            }

            Cover(covered, Plugin.ReinforcedChestEnabled);
            if (On(Plugin.ReinforcedChestEnabled))
            {
                Add(cards, Loc.T("guide_reinforced_title"), Loc.T("guide_reinforced_body"));
            }

            Cover(covered, Plugin.GlassAndRoundPiecesEnabled);
            if (On(Plugin.GlassAndRoundPiecesEnabled))
            {
                Add(cards, Loc.T("guide_glass_title"), Loc.T("guide_glass_body"));
            }

            Cover(covered, Plugin.DvergrAndMarblePiecesEnabled);
            if (On(Plugin.DvergrAndMarblePiecesEnabled))
            {
                Add(cards, Loc.T("guide_marble_title"), Loc.T("guide_marble_body"));
            }

            Cover(covered, ItemDrawers.Enabled, ItemDrawers.Capacity);
            if (On(ItemDrawers.Enabled))
            {
                Add(cards, Loc.T("drawers_guide_title"),
                    Loc.T("drawers_guide_body", ItemDrawers.Stacks));
            }

            Cover(covered, Plugin.FlowingWaterEnabled, Plugin.WaterFlowSeconds, Plugin.WaterCellsPerSource,
                  Plugin.WaterSpreadDistance, Plugin.WaterCellsInWorld, Plugin.WaterSourcesPerPlayer);
            if (On(Plugin.FlowingWaterEnabled))
            {
                // Fallbacks of 200 cells per source, 5000 cells in the world and 10 sources per
                // player are used only when a setting is missing. The three numbers go into the
                // body in that order.
                int perSource = Plugin.WaterCellsPerSource != null ? Plugin.WaterCellsPerSource.Value : 200;
                int total = Plugin.WaterCellsInWorld != null ? Plugin.WaterCellsInWorld.Value : 5000;
                int sources = Plugin.WaterSourcesPerPlayer != null ? Plugin.WaterSourcesPerPlayer.Value : 10;
                Add(cards, Loc.T("newest_guide_water_title"),
                    Loc.T("newest_guide_water_body", perSource, total, sources));
            }

            Cover(covered, Plugin.WaterfallsEnabled, Plugin.WaterfallMaxDrop);
            if (On(Plugin.WaterfallsEnabled))
            {
                // The waterfall drop is clamped to between 5 and 100, with 40 when missing. For
                // example, a setting of 3 reads 5 in the card.
                int drop = Plugin.WaterfallMaxDrop != null
                    ? Mathf.RoundToInt(Mathf.Clamp(Plugin.WaterfallMaxDrop.Value, 5f, 100f)) : 40;
                Add(cards, Loc.T("newest_guide_waterfall_title"),
                    Loc.T("newest_guide_waterfall_body", drop));
            }

            Cover(covered, Plugin.SharedChestsEnabled);
            if (On(Plugin.SharedChestsEnabled))
            {
                Add(cards, Loc.T("guide_shared_title"), Loc.T("guide_shared_body"));
            }

            Cover(covered, Plugin.LootChestsPerPlayer);
            if (On(Plugin.LootChestsPerPlayer))
            {
                Add(cards, Loc.T("lootr_guide_title"), Loc.T("lootr_guide_body"));
            }

            Cover(covered, Plugin.ChestSnapPointsEnabled);
            if (On(Plugin.ChestSnapPointsEnabled))
            {
                Add(cards, Loc.T("guide_snap_title"), Loc.T("guide_snap_body"));
            }

            Cover(covered, Plugin.SignSnapPointsEnabled);
            if (On(Plugin.SignSnapPointsEnabled))
            {
                Add(cards, Loc.T("newest_guide_signs_title"), Loc.T("newest_guide_signs_body"));
            }

            Cover(covered, Plugin.CraftFromNearbyChests, Plugin.ChestSearchRange,
                  CraftReserve.LeaveInChests, CraftReserve.LeavePerItem);
            if (On(Plugin.CraftFromNearbyChests))
            {
                string nearbyText = Loc.T("guide_nearby_body", Metres(Plugin.ChestSearchRange))
                    + (CraftReserve.On ? " " + Loc.T("rest_craft_guide_kept") : "");
                Add(cards, Loc.T("guide_nearby_title"), nearbyText);
            }

            Cover(covered, Plugin.StationsUseNearbyChests, Plugin.StationChestTypes,
                  Plugin.QuickFillStations);
            // One stations card covers two independent features. The block runs when either is on,
            // and its body is built from whichever parts apply.
            if (On(Plugin.StationsUseNearbyChests) || On(Plugin.QuickFillStations))
            {
                string stationText = "";
                if (On(Plugin.StationsUseNearbyChests))
                {
                    // A missing or blank chest type list reads as the localized "all" text;
                    // otherwise the trimmed list is shown as written.
                    string accepted = Plugin.StationChestTypes == null
                        || Plugin.StationChestTypes.Value.Trim().Length == 0
                        ? Loc.T("stations_all")
                        : Plugin.StationChestTypes.Value.Trim();
                    stationText = Loc.T("stations_guide_chests",
                        Metres(Plugin.ChestSearchRange), accepted);
                }
                if (On(Plugin.QuickFillStations))
                {
                    string key = KeyText(Plugin.QuickFillKey) ?? Loc.T("stations_guide_key_unset");
                    // The quick-fill sentence is joined after a space and the result trimmed. When
                    // only quick fill is on, the empty chest text leaves no leading space. An
                    // unbound quick-fill key shows localized "unset" text.
                    stationText = (stationText + " " + Loc.T("stations_guide_quick",
                        key, On(Plugin.StationsUseNearbyChests)
                            ? Loc.T("stations_guide_quick_chests") : "")).Trim();
                }
                Add(cards, Loc.T("stations_guide_title"), stationText);
            }

            Cover(covered, Plugin.GroundCollectEnabled, Plugin.GroundCollectDelay,
                  Plugin.GroundCollectRange, Plugin.GroundCollectOnlyHeld);
            if (On(Plugin.GroundCollectEnabled))
            {
                string source = On(Plugin.GroundCollectOnlyHeld)
                    ? Loc.T("guide_tidy_held") : Loc.T("guide_tidy_nearest");
                Add(cards, Loc.T("guide_tidy_title"),
                    Loc.T("guide_tidy_body", Metres(Plugin.GroundCollectRange), source));
            }

            Cover(covered, Plugin.SmeltersFillChests, Plugin.SmelterChestRange);
            if (On(Plugin.SmeltersFillChests))
            {
                Add(cards, Loc.T("guide_smelters_title"), Loc.T("guide_smelters_body"));
            }

            Cover(covered, Plugin.QuickStackRange);
            string stackKey = KeyText(Plugin.QuickStackKey);
            string sortKey = KeyText(Plugin.SortKey);
            // The stack card lists only the parts whose keys are bound, and always ends with the
            // closing phrase. For example, if only the sort key is bound the body is the sort part
            // followed by the ending, joined by spaces.
            if (stackKey != null || sortKey != null)
            {
                List<string> stackText = new List<string>();
                if (stackKey != null)
                {
                    stackText.Add(Loc.T("guide_stack_part", stackKey));
                    if (On(Plugin.QuickStackOnlyWhenOpen))
                    {
                        stackText.Add(Loc.T("guide_stack_open"));
                    }
                }
                if (sortKey != null)
                {
                    stackText.Add(Loc.T("guide_sort_part", sortKey));
                }
                stackText.Add(Loc.T("guide_stack_end"));
                Add(cards, Loc.T("guide_stack_title"), string.Join(" ", stackText.ToArray()));
            }
            else
            {
                // With neither key bound, a non-feature card explains that they are unset. It is
                // added directly so Feature stays false and the welcome count ignores it.
                // QuickStackOnlyWhenOpen is read above but not covered here.
                cards.Add(new Card { Title = Loc.T("guide_stack_title"), Body = Loc.T("guide_stack_unset"), Feature = false });
            }

            Cover(covered, Plugin.AreaRepairRadius);
            if (Plugin.AreaRepairRadius != null && Plugin.AreaRepairRadius.Value > 0f)
            {
                Add(cards, Loc.T("guide_arearepair_title"),
                    Loc.T("guide_arearepair_body", Metres(Plugin.AreaRepairRadius)));
            }

            Cover(covered, Plugin.CraftingQueueAmount);
            // A queue amount of 1 means no queue, so the card needs 2 or more. The amount is shown
            // in both the title and the body.
            if (Plugin.CraftingQueueAmount != null && Plugin.CraftingQueueAmount.Value > 1)
            {
                Add(cards, Loc.T("guide_craftqueue_title",
                                 Plugin.CraftingQueueAmount.Value),
                    Loc.T("guide_craftqueue_body", Plugin.CraftingQueueAmount.Value));
            }

            Cover(covered, Plugin.FavouriteItems);
            string favKey = KeyText(Plugin.FavouriteItemKey);
            if (On(Plugin.FavouriteItems) && favKey != null)
            {
                Add(cards, Loc.T("newest_fav_title"), Loc.T("newest_fav_body", favKey));
            }
            Cover(covered, Plugin.Transmog);
            string transmogKey = KeyText(Plugin.TransmogKey);
            if (On(Plugin.Transmog) && transmogKey != null)
            {
                Add(cards, Loc.T("transmog_guide_title"), Loc.T("transmog_guide_body", transmogKey));
            }
            Cover(covered, ArmourPaint.Enabled, ArmourPaint.Cost);
            string paintKey = KeyText(ArmourPaint.Key);
            if (On(ArmourPaint.Enabled) && paintKey != null)
            {
                Add(cards, Loc.T("armpaint_guide_title"), Loc.T("armpaint_guide_body", paintKey));
            }
            Cover(covered, BuildPaint.Enabled);
            // Build paint reuses the armour paint key read just above. Without that key neither
            // paint card is added, even if build paint is on by itself.
            if (On(BuildPaint.Enabled) && paintKey != null)
            {
                Add(cards, Loc.T("buildpaint_guide_title"), Loc.T("buildpaint_guide_body", paintKey));
            }

            Cover(covered, Plugin.EquipmentAndQuickSlotsAllowed);
            // The slots card needs both the allowed setting and the feature setting to be on.
            if (On(Plugin.EquipmentAndQuickSlotsAllowed) && On(Plugin.EquipmentAndQuickSlots))
            {
                List<string> slotKeys = new List<string>();
                // keyOwner and keys are parallel arrays of ten entries: index i pairs a localized
                // label with its shortcut. Adding a slot means adding to both arrays at the same
                // position, or labels will pair with the wrong keys.
                string[] keyOwner = new[] { "slots_food1", "slots_food2", "slots_food3", "slots_eat_all",
                                            "slots_quick1", "slots_quick2", "slots_quick3",
                                            "slots_quick4", "slots_quick5", "slots_quick6" };
                ConfigEntry<KeyboardShortcut>[] keys =
                {
                    Plugin.QuickFood1Key, Plugin.QuickFood2Key, Plugin.QuickFood3Key,
                    EquipmentSlots.EatFoodSlotsKey, EquipmentSlots.Quick1Key, EquipmentSlots.Quick2Key,
                    EquipmentSlots.Quick3Key, EquipmentSlots.Quick4Key, EquipmentSlots.Quick5Key,
                    EquipmentSlots.Quick6Key
                };
                // Unbound slots are skipped. For example, if only the first food key and the first
                // quick key are bound, the list holds two "label key" entries joined by a comma.
                for (int i = 0; i < keys.Length; i++)
                {
                    string slotKey = KeyText(keys[i]);
                    if (slotKey != null)
                    {
                        slotKeys.Add(Loc.T(keyOwner[i]) + " " + slotKey);
                    }
                }
                string slotsBody = Loc.T("slots_guide_body");
                if (slotKeys.Count > 0)
                {
                    slotsBody += " " + Loc.T("slots_guide_keys", string.Join(", ", slotKeys));
                }
                Add(cards, Loc.T("slots_guide_title"), slotsBody);
            }

            Cover(covered, Plugin.ExtraInventoryRows);
            if (Plugin.ExtraInventoryRows != null && Plugin.ExtraInventoryRows.Value > 0)
            {
                Add(cards, Loc.T("guide_bag_title"),
                    Loc.Plural("guide_bag_body", Plugin.ExtraInventoryRows.Value));
            }

            Cover(covered, Plugin.MultiCraftAmount);
            // The multi-craft card appears only when the amount differs from 5, so 5 is treated as
            // the baseline that needs no explanation.
            if (Plugin.MultiCraftAmount != null && Plugin.MultiCraftAmount.Value != 5)
            {
                Add(cards, Loc.T("guide_multicraft_title"),
                    Loc.T("guide_multicraft_body", Plugin.MultiCraftAmount.Value));
            }

            Cover(covered, Plugin.RepairEverythingAtOnce);
            if (On(Plugin.RepairEverythingAtOnce))
            {
                Add(cards, Loc.T("guide_repair_title"), Loc.T("guide_repair_body"));
            }
            Cover(covered, Plugin.RepairOnOpeningAStation);
            if (On(Plugin.RepairOnOpeningAStation))
            {
                string repairText = Loc.T("guide_autorepair_body");
                if (Plugin.RepairCost != null && Plugin.RepairCost.Value > 0f)
                {
                    repairText += " " + Loc.T("guide_autorepair_cost");
                }
                Add(cards, Loc.T("guide_autorepair_title"), repairText);
            }

            Cover(covered, Plugin.ExtraUpgradeLevels);
            if (Plugin.ExtraUpgradeLevels != null && Plugin.ExtraUpgradeLevels.Value > 0)
            {
                Add(cards, Loc.T("guide_upgrades_title"),
                    Loc.Plural("guide_upgrades_body", Plugin.ExtraUpgradeLevels.Value));
            }

            Cover(covered, Plugin.ToolsNeverWearOut, Plugin.ToolsCostNoStamina);
            if (On(Plugin.ToolsNeverWearOut) || On(Plugin.ToolsCostNoStamina))
            {
                // Picks one of three texts: both when both tool settings are on, the wear text
                // when only wear is on, and otherwise the stamina text. The block itself
                // guarantees at least one is on.
                string toolsText = On(Plugin.ToolsNeverWearOut) && On(Plugin.ToolsCostNoStamina)
                    ? Loc.T("guide_tools_both")
                    : On(Plugin.ToolsNeverWearOut) ? Loc.T("guide_tools_wear") : Loc.T("guide_tools_stamina");
                Add(cards, Loc.T("guide_tools_title"), toolsText);
            }

            Cover(covered, Plugin.RecipeDiscovery);
            if (Plugin.RecipeDiscovery != null
                && string.Equals(Plugin.RecipeDiscovery.Value, "Hard", StringComparison.OrdinalIgnoreCase))
            {
                Add(cards, Loc.T("guide_hard_title"), Loc.T("guide_hard_body"));
            }

            Cover(covered, Plugin.ExtraRecipesEnabled);
            if (On(Plugin.ExtraRecipesEnabled))
            {
                Add(cards, Loc.T("guide_recipes_title"), Loc.T("guide_recipes_body"));
            }

            Cover(covered, Plugin.NewSkillsEnabled, Plugin.NewSkillStrength);
            if (On(Plugin.NewSkillsEnabled))
            {
                Add(cards, Loc.T("guide_skills_title"), Loc.T("guide_skills_body"));
            }

            Cover(covered, Seasons.Enabled, Seasons.DaysPerSeason, Seasons.StartingSeason,
                  Seasons.Crops, Seasons.Weather, Seasons.Cold, Seasons.GrassColours,
                  Seasons.Pickables);
            // The card needs the Enabled setting and Seasons.Active. Each switched-on seasonal
            // effect adds its sentence. With none on, a calendar-only sentence takes their place,
            // and the title names the current season.
            if (On(Seasons.Enabled) && Seasons.Active)
            {
                List<string> changes = new List<string>();
                if (On(Seasons.Crops))
                {
                    changes.Add(Loc.T("seasons_guide_crops"));
                }
                if (On(Seasons.Weather))
                {
                    changes.Add(Loc.T("seasons_guide_weather"));
                }
                if (On(Seasons.Cold))
                {
                    changes.Add(Loc.T("seasons_guide_cold"));
                }
                if (On(Seasons.GrassColours))
                {
                    changes.Add(Loc.T("seasons_guide_grass"));
                }
                if (On(Seasons.Pickables))
                {
                    changes.Add(Loc.T("seasons_guide_pickables"));
                }
                // The season length and the days left both go through the plural helper, so each
                // is worded to agree with its own number.
                string changeText = changes.Count > 0
                    ? string.Join(" ", changes.ToArray()) : Loc.T("seasons_guide_calendar");
                Add(cards, Loc.T("seasons_guide_title", Seasons.NameOf(Seasons.Current)),
                    Loc.T("seasons_guide_body",
                          Loc.Plural("seasons_days", Seasons.Days()),
                          Loc.Plural("seasons_days", Seasons.DaysLeft),
                          changeText));
            }

            Cover(covered, FarmingSkill.Enabled);
            if (On(FarmingSkill.Enabled))
            {
                // The farming numbers come from the tuning factor s for each effect: crop bonus =
                // round(25 × s) percent, stamina = round(min(0.75, 0.25 × s) × 100) percent, rows
                // = floor(2 × s + 0.001). With s = 2 these give 50, 50 and 4; with s = 4, stamina
                // is capped at 75. The 0.001 keeps a product that float math leaves just under a
                // whole number, such as 2.9999, from flooring one lower.
                Add(cards, Loc.T("farmfood_guide_farming_title"),
                    Loc.T("farmfood_guide_farming_body",
                          Mathf.RoundToInt(0.25f * SkillTuning.Of(SkillTuning.Farming, SkillTuning.FarmingCrop) * 100f),
                          Mathf.RoundToInt(Mathf.Min(0.75f, 0.25f * SkillTuning.Of(SkillTuning.Farming, SkillTuning.FarmingStamina)) * 100f),
                          Mathf.FloorToInt(2f * SkillTuning.Of(SkillTuning.Farming, SkillTuning.FarmingRows) + 0.001f)));
            }

            Cover(covered, Plugin.SagaStonesEnabled, Plugin.WorldFindsEnabled);
            if (On(Plugin.SagaStonesEnabled) || On(Plugin.WorldFindsEnabled))
            {
                // When both find sources are on, a combined phrase wraps both names; otherwise the
                // one source that is on is named. The block guarantees at least one is on.
                string where =
                    On(Plugin.SagaStonesEnabled) && On(Plugin.WorldFindsEnabled)
                        ? Loc.T("guide_find_both", Loc.T("guide_find_saga"), Loc.T("guide_find_world"))
                        : (On(Plugin.SagaStonesEnabled)
                               ? Loc.T("guide_find_saga")
                               : Loc.T("guide_find_world"));
                Add(cards, Loc.T("guide_find_title"), Loc.T("guide_find_body", where));
            }

            Cover(covered, SupporterLegendaries.InLoot, LegendRumours.Enabled, LegendRumours.OnMap);
            if (SupporterLegendaries.Loot)
            {
                string body = Loc.T("guide_legend_body",
                                    KeyText(LegendForms.TurnKey) ?? Loc.T("guide_legend_nokey"));
                if (LegendRumours.On)
                {
                    body += " " + Loc.T("guide_legend_rumours");
                    if (LegendRumours.Mapped)
                    {
                        body += " " + Loc.T("guide_legend_map");
                    }
                }
                Add(cards, Loc.T("guide_legend_title"), body);
            }

            Cover(covered, Plugin.ServerLeaderboard);
            string boardKey = KeyText(Plugin.LeaderboardKey);
            if (On(Plugin.ServerLeaderboard))
            {
                Add(cards, Loc.T("guide_board_title"),
                    Loc.T("guide_board_body",
                          boardKey != null
                              ? Loc.T("guide_board_key", boardKey) : Loc.T("guide_board_tab")));
            }

            Cover(covered, Plugin.DoubleTapDodge);
            if (On(Plugin.DoubleTapDodge))
            {
                Add(cards, Loc.T("guide_dodge_title"), Loc.T("guide_dodge_body"));
            }

            Cover(covered, Plugin.KeepCrossbowsLoaded);
            if (On(Plugin.KeepCrossbowsLoaded))
            {
                Add(cards, Loc.T("hover_crossbow_title"), Loc.T("hover_crossbow_body"));
            }
            Cover(covered, Plugin.SlopeCombatHelp);
            if (On(Plugin.SlopeCombatHelp))
            {
                Add(cards, Loc.T("hover_slope_title"), Loc.T("hover_slope_body"));
            }

            Cover(covered, Plugin.SmoothHealthRegen);
            if (On(Plugin.SmoothHealthRegen))
            {
                Add(cards, Loc.T("newest_guide_regen_title"), Loc.T("newest_guide_regen_body"));
            }

            Cover(covered, FoodCurvePatches.Curve);
            string curveMode = FoodCurvePatches.Mode;
            if (string.Equals(curveMode, "Gentle", StringComparison.OrdinalIgnoreCase)
                || string.Equals(curveMode, "Flat", StringComparison.OrdinalIgnoreCase))
            {
                Add(cards, Loc.T("farmfood_guide_food_title"),
                    Loc.T(string.Equals(curveMode, "Flat", StringComparison.OrdinalIgnoreCase)
                              ? "farmfood_guide_food_flat" : "farmfood_guide_food_gentle"));
            }

            Cover(covered, DeathPenalty.NoSkillLossSeconds, DeathPenalty.CorpseRunSeconds,
                  DeathPenalty.SkillFloor);
            if (DeathPenalty.AnyChanged)
            {
                List<string> parts = new List<string>();
                // Each death rule adds its sentence only when DeathPenalty.Changed reports it
                // changed against the value passed in, 600 for the no-loss time and 50 for the
                // corpse run. The floor is added when it is above zero.
                if (DeathPenalty.Changed(DeathPenalty.NoSkillLossSeconds, 600f))
                {
                    parts.Add(Loc.T("farmfood_guide_death_noloss",
                        Mathf.RoundToInt(DeathPenalty.NoSkillLossSeconds.Value)));
                }
                if (DeathPenalty.Changed(DeathPenalty.CorpseRunSeconds, 50f))
                {
                    // A corpse run time of zero or less gets the off wording rather than a count
                    // of seconds.
                    parts.Add(DeathPenalty.CorpseRunSeconds.Value <= 0f
                        ? Loc.T("farmfood_guide_death_corpse_off")
                        : Loc.T("farmfood_guide_death_corpse",
                                Mathf.RoundToInt(DeathPenalty.CorpseRunSeconds.Value)));
                }
                if (DeathPenalty.Floor > 0)
                {
                    parts.Add(Loc.T("farmfood_guide_death_floor", DeathPenalty.Floor));
                }
                Add(cards, Loc.T("farmfood_guide_death_title"), string.Join(" ", parts.ToArray()));
            }

            // These display options have no Cover call, so their settings are not marked as
            // covered. If they are synced and set away from their defaults, they can still appear
            // on the leftovers line.
            if (On(Plugin.ShowGrowTimers))
            {
                Add(cards, Loc.T("guide_timers_title"), Loc.T("guide_timers_body"));
            }
            if (On(Plugin.FermenterTimer))
            {
                Add(cards, Loc.T("newest_guide_fermenter_title"),
                    Loc.T("newest_guide_fermenter_body"));
            }
            if (On(Plugin.HoverStats))
            {
                Add(cards, Loc.T("hover_guide_title"), Loc.T("hover_guide_body"));
            }
            if (On(Plugin.DeathCounterEnabled))
            {
                Add(cards, Loc.T("guide_deaths_title"), Loc.T("guide_deaths_body"));
            }
            if (On(Plugin.WeaponReadoutEnabled))
            {
                string ammoKey = KeyText(Plugin.AmmoSwitchKey);
                string ammoBody = Loc.T("guide_ammo_readout_body");
                if (ammoKey != null)
                {
                    ammoBody += " " + Loc.T("guide_ammo_readout_switch", ammoKey);
                }
                Add(cards, Loc.T("guide_ammo_readout_title"), ammoBody);
            }
            if (On(Compass.Enabled))
            {
                // Any compass position other than exactly "Bottom", including a missing setting,
                // is described as top. The marker range falls back to 300 metres and is rounded
                // before pluralising.
                string compassBody = Loc.T("compass_guide_body",
                    Loc.T(Compass.Position != null && Compass.Position.Value == "Bottom"
                              ? "compass_bottom" : "compass_top"));
                if (On(Compass.Markers))
                {
                    compassBody += " " + Loc.T("compass_guide_markers",
                        Loc.Plural("guide_metres",
                                   Mathf.RoundToInt(Compass.MarkerRange != null
                                                        ? Compass.MarkerRange.Value : 300f)));
                }
                Add(cards, Loc.T("compass_guide_title"), compassBody);
            }

            Cover(covered, Plugin.UnderwaterDiving, Plugin.DivingBreathSeconds);
            string diveKey = KeyText(Plugin.DiveKey);
            if (On(Plugin.UnderwaterDiving) && diveKey != null)
            {
                Add(cards, Loc.T("guide_dive_title"),
                    Loc.T("guide_dive_body", diveKey,
                          Mathf.RoundToInt(Plugin.DivingBreathSeconds.Value)));
            }
            Cover(covered, SeaOre.Enabled);
            if (SeaOre.On)
            {
                Add(cards, Loc.T("uw_guide_seaore_title"), Loc.T("uw_guide_seaore_body"));
            }
            if (SeaTopo.On)
            {
                string topoKey = KeyText(SeaTopo.Key);
                Add(cards, Loc.T("uw_guide_seatopo_title"),
                    Loc.T("uw_guide_seatopo_body") + " "
                    + (topoKey != null
                           ? Loc.T("uw_guide_seatopo_key", topoKey) : Loc.T("uw_guide_seatopo_nokey")));
            }

            Cover(covered, RuneGust.Enabled);
            if (RuneGust.On)
            {
                Add(cards, Loc.T("uw_guide_bellowsblast_title"),
                    Loc.T("uw_guide_bellowsblast_body"));
            }

            Cover(covered, Plugin.UseItemsInWater, Plugin.WeaponsInWater);
            if (On(Plugin.UseItemsInWater))
            {
                Add(cards, Loc.T("newest_guide_eat_title"), Loc.T("newest_guide_eat_body"));
            }
            if (On(Plugin.WeaponsInWater))
            {
                Add(cards, Loc.T("newest_guide_weapons_title"), Loc.T("newest_guide_weapons_body"));
            }
            Cover(covered, Plugin.FlashbangsEnabled);
            if (On(Plugin.FlashbangsEnabled))
            {
                Add(cards, Loc.T("guide_flash_title"), Loc.T("guide_flash_body"));
            }

            Cover(covered, Plugin.DualWieldEnabled, Plugin.DualWieldTwoHanded,
                  Plugin.DualWieldPickaxes);
            string offHandKey = KeyText(Plugin.OffHandKey);
            if (On(Plugin.DualWieldEnabled) && offHandKey != null)
            {
                string dualBody = Loc.T("guide_dual_body", offHandKey);
                if (On(Plugin.DualWieldTwoHanded))
                {
                    dualBody += " " + Loc.T("guide_dual_twohanded");
                }
                if (On(Plugin.DualWieldPickaxes))
                {
                    dualBody += " " + Loc.T("guide_dual_pickaxes");
                }
                Add(cards, Loc.T("guide_dual_title"), dualBody);
            }

            Cover(covered, Plugin.ZoneBordersEnabled);
            string zonesKey = KeyText(Plugin.ZoneBordersKey);
            if (ZoneBorders.Allowed && zonesKey != null)
            {
                Add(cards, Loc.T("guide_zones_title"), Loc.T("guide_zones_body", zonesKey));
            }

            Cover(covered, Plugin.TrashItems);
            string trashKey = KeyText(Plugin.TrashItemKey);
            if (On(Plugin.TrashItems) && trashKey != null)
            {
                Add(cards, Loc.T("guide_trash_title"), Loc.T("guide_trash_body", trashKey));
            }
            Cover(covered, Plugin.RecyclingEnabled, Plugin.RecycleReturn);
            string recycleKey = KeyText(Plugin.RecycleItemKey);
            if (On(Plugin.RecyclingEnabled) && recycleKey != null)
            {
                // The recycle return is a fraction shown as a percentage. For example, 0.5 shows
                // as 50.
                Add(cards, Loc.T("guide_recycle_title"),
                    Loc.T("guide_recycle_body", recycleKey,
                          Mathf.RoundToInt(Plugin.RecycleReturn.Value * 100f)));
            }
            Cover(covered, Plugin.ObliteratorYieldMultiplier);
            if (Plugin.ObliteratorYieldMultiplier != null && Plugin.ObliteratorYieldMultiplier.Value > 1)
            {
                Add(cards, Loc.T("guide_oblit_more_title"),
                    Loc.T("guide_oblit_more_body", Plugin.ObliteratorYieldMultiplier.Value));
            }
            Cover(covered, Plugin.ObliteratorPassiveMode, Plugin.ObliteratorPassiveItems,
                  Plugin.ObliteratorShrineRange);
            // A missing mode or missing value becomes an empty string, so the switch never sees
            // null. Only the two exact mode names add a card, and the shrine card shows its range
            // in metres.
            switch (Plugin.ObliteratorPassiveMode == null ? "" : (Plugin.ObliteratorPassiveMode.Value ?? ""))
            {
                case "Used up": Add(cards, Loc.T("guide_oblit_passive_title"), Loc.T("guide_oblit_passive_body")); break;
                case "Shrine": Add(cards, Loc.T("guide_oblit_shrine_title"), Loc.T("guide_oblit_shrine_body", Metres(Plugin.ObliteratorShrineRange))); break;
            }

            Cover(covered, Plugin.MapShipsAndPortals);
            if (MapMarkers.Allowed)
            {
                Add(cards, Loc.T("guide_map_title"), Loc.T("guide_map_body"));
            }

            Cover(covered, Parties.Enabled, Parties.SizeLimit, Parties.ShareWards,
                  Parties.NoFriendlyFire, Parties.ForceMapVisibility, Groups.ShareWards,
                  Groups.NoFriendlyFire);
            string partyBody = Parties.GuideText();
            if (partyBody.Length > 0)
            {
                Add(cards, Parties.GuideTitle(), partyBody);
            }

            Cover(covered, Guilds.Enabled, Guilds.SizeLimit, Guilds.ShareWards, Guilds.NoFriendlyFire);
            string guildBody = Guilds.GuideText();
            if (guildBody.Length > 0)
            {
                Add(cards, Guilds.GuideTitle(), guildBody);
            }

            Cover(covered, UpgradeTree.Enabled, UpgradeTree.SkillTotalPerLevel,
                  UpgradeTree.PointsPerLevel, UpgradeTree.PointsPerMilestone, UpgradeTree.MaxPoints,
                  UpgradeTree.RespecCost, UpgradeTree.RespecCooldownMinutes, UpgradeTree.Strength);
            string upgradeBody = UpgradeTree.GuideText();
            if (upgradeBody.Length > 0)
            {
                Add(cards, UpgradeTree.GuideTitle(), upgradeBody);
            }
            Cover(covered, CharacterImport.Enabled);
            if (CharacterImport.On)
            {
                Add(cards, Loc.T("importer_title"), Loc.T("importer_guide"));
            }

            Cover(covered, Village.Enabled, Village.Biome, Village.Rarity, Village.Villagers,
                  Village.RestockMinutes, Village.Purse, Village.TraderBuys, Village.StandingPrices);
            // Hallow hunt adds this card here and a second, pieces card near the end of the list.
            if (HallowHunt.On) Add(cards, Loc.T("hallow_hunt_name"), Loc.T("guide_hallow_body"));

            // The older-power note needs Bosses.On and a true PowerEnabled setting. The fuling
            // note needs Bokr.On, and the skarde note is appended to it only when Bosses.On is
            // also true.
            bool older = Bosses.On && Bosses.PowerEnabled != null && Bosses.PowerEnabled.Value;
            if (Bosses.On || Bokr.On)
            {
                string body = Loc.T("guide_again_body");
                if (older) body += " " + Loc.T("guide_again_older");
                if (Bokr.On) body += " " + Loc.T("guide_again_fuling")
                                   + (Bosses.On ? " " + Loc.T("guide_again_skarde") : "");
                Add(cards, Loc.T("guide_again_title"), body);
            }
            if (On(Village.Enabled))
            {
                Add(cards, Loc.T("guide_village_title"),
                    Loc.T("guide_village_body",
                          Village.Biome != null ? Village.Biome.Value : "Meadows",
                          Village.RestockMinutes != null ? Village.RestockMinutes.Value : 60));
            }

            if (Enchanting.On)
            {
                string needs = Enchanting.StoneNeeds();
                if (needs.Length > 0)
                {
                    Add(cards, Loc.T("guide_enchant_title"),
                        Loc.T("guide_enchant_body", needs,
                              Enchanting.StoneChance != null ? Enchanting.StoneChance.Value : 5));
                }
            }

            Cover(covered, Plugin.CopyMapTableMarkers);
            // The map table card reports the first setting that is off. With copying off it gives
            // the server wording; with copying on but taking others' markers off it gives the
            // local wording; with both on there is no card.
            if (!On(Plugin.CopyMapTableMarkers))
            {
                Add(cards, Loc.T("newest_maptable_title"), Loc.T("newest_maptable_server"));
            }
            else if (!On(Plugin.TakeOthersMapTableMarkers))
            {
                Add(cards, Loc.T("newest_maptable_title"), Loc.T("newest_maptable_local"));
            }

            Cover(covered, Plugin.HammerRemovesShipsAndCarts, Plugin.VehiclesComeApartWithCargo);
            if (On(Plugin.HammerRemovesShipsAndCarts))
            {
                Add(cards, Loc.T("guide_apart_title"),
                    Loc.T(On(Plugin.VehiclesComeApartWithCargo) ? "guide_apart_loaded" : "guide_apart_body"));
            }

            Cover(covered, Plugin.CropsNeedRoom);
            if (On(Plugin.CropsNeedRoom))
            {
                Add(cards, Loc.T("guide_room_title"), Loc.T("guide_room_body"));
            }

            Cover(covered, Plugin.TreeReplanting, Plugin.TreeReplantChance,
                  Plugin.TreeReplantTrigger, Plugin.TreeReplantDelayMinutes);
            if (On(Plugin.TreeReplanting))
            {
                // The trigger is compared after trimming and by exact text. Any other value,
                // including blank or missing, picks the "both" wording.
                string trigger = (Plugin.TreeReplantTrigger == null ? "" : Plugin.TreeReplantTrigger.Value ?? "").Trim();
                string when = Loc.T(
                    trigger == "When the tree falls" ? "guide_replant_falls"
                    : trigger == "When the stump is cleared" ? "guide_replant_cleared"
                    : "guide_replant_both");
                // Missing chance or delay settings fall back to 100 and 0. A delay of zero leaves
                // the delay phrase empty, so the body mentions no wait.
                int chance = Plugin.TreeReplantChance != null ? Plugin.TreeReplantChance.Value : 100;
                int delayMin = Plugin.TreeReplantDelayMinutes != null ? Plugin.TreeReplantDelayMinutes.Value : 0;
                Add(cards, Loc.T("guide_replant_title"),
                    Loc.T("guide_replant_body", when, chance,
                          delayMin > 0 ? Loc.T("guide_replant_delay", delayMin) : ""));
            }

            Cover(covered, Plugin.EverythingFloats);
            if (On(Plugin.EverythingFloats))
            {
                Add(cards, Loc.T("guide_floats_title"), Loc.T("guide_floats_body"));
            }

            Cover(covered, Plugin.TailwindWhenSailing, Plugin.ShipSpeedMultiplier,
                  Plugin.RaftSpeedMultiplier, Plugin.RaftTurningMultiplier,
                  Plugin.KarveSpeedMultiplier, Plugin.KarveTurningMultiplier,
                  Plugin.LongshipSpeedMultiplier, Plugin.LongshipTurningMultiplier,
                  Plugin.DrakkarSpeedMultiplier, Plugin.DrakkarTurningMultiplier,
                  Plugin.SeaSerpentAlertAllowed, Plugin.SeaSerpentAlertRange,
                  ShipHandling.Enabled, ShipHandling.Rudder, ShipHandling.SteeringSpeed,
                  ShipHandling.SailQuickness, ShipHandling.KeelGrip, ShipHandling.BattleOars,
                  ShipHandling.OarStrength);
            string sailBody = Sailing.GuideText();
            if (sailBody.Length > 0)
            {
                Add(cards, Loc.T("newest_sail_title"), sailBody);
            }

            // sizes and sizeKeys are parallel arrays of nine entries, pairing each storage setting
            // with its localized label by index.
            Synced<string>[] sizes =
            {
                Plugin.WoodChestSize, Plugin.PersonalChestSize, Plugin.ReinforcedChestSize,
                Plugin.BlackMetalChestSize, Plugin.BarrelSize, Plugin.CartSize, Plugin.KarveSize,
                Plugin.LongshipSize, Plugin.DrakkarSize
            };
            string[] sizeKeys =
            {
                "guide_size_wood", "guide_size_personal", "guide_size_reinforced",
                "guide_size_blackmetal", "guide_size_barrels", "guide_size_carts", "guide_size_karves",
                "guide_size_longships", "guide_size_drakkars"
            };
            List<string> sizeLines = new List<string>();
            // Each size setting is covered even when its value is blank. Only non-blank trimmed
            // values add a "label value" entry to the storage card.
            for (int i = 0; i < sizes.Length; i++)
            {
                Cover(covered, sizes[i]);
                string value = sizes[i] != null ? (sizes[i].Value ?? "").Trim() : "";
                if (value.Length > 0)
                {
                    sizeLines.Add(Loc.T("guide_size_entry", Loc.T(sizeKeys[i]), value));
                }
            }
            if (sizeLines.Count > 0)
            {
                Add(cards, Loc.T("guide_storage_title"),
                    Loc.T("guide_storage_body", string.Join(", ", sizeLines.ToArray())));
            }

            Cover(covered, SettingActions.AllowedSettings);
            string allowedSettings = SettingActions.AllowedSettings != null
                ? (SettingActions.AllowedSettings.Value ?? "").Trim() : "";
            // The radial and keys card appears when the radial page is on, when KeyActions.HasAny
            // is true, or when the allowed settings list is not blank. The allowed list is
            // appended only in the last case.
            if (On(Plugin.RadialMenuPage) || KeyActions.HasAny || allowedSettings.Length > 0)
            {
                Add(cards, Loc.T("radialkeys_guide_title"),
                    allowedSettings.Length > 0
                        ? Loc.T("radialkeys_guide_body") + " "
                            + Loc.T("radialkeys_guide_allowed", allowedSettings)
                        : Loc.T("radialkeys_guide_body"));
            }

            // Covered with no card: marking these keeps their values out of the leftovers line,
            // which otherwise prints a changed setting's key and value.
            Cover(covered, Plugin.AdminPanelSteamIds, Plugin.SupporterNames,
                  Plugin.CompanionBody, Plugin.CompanionGear);

            Cover(covered, ServerCharacters.Keep, ServerCharacters.StartFresh);
            if (On(ServerCharacters.Keep))
            {
                Add(cards, Loc.T("srvchar_guide_title"),
                    Loc.T("srvchar_guide_body",
                          On(ServerCharacters.StartFresh) ? Loc.T("srvchar_guide_fresh") : ""));
            }

            string hudKey = KeyText(Plugin.HudLayoutKey);
            if (On(Plugin.HudLayoutEnabled) && hudKey != null)
            {
                Add(cards, Loc.T("hudlayout_guide_title"), Loc.T("hudlayout_guide_body", hudKey));
            }

            // A strength of zero or less adds no card; otherwise it shows as a rounded percentage.
            // For example, 0.35 gives 35.
            float clearsails = ClearSails.Strength();
            if (clearsails > 0f)
            {
                Add(cards, Loc.T("guide_clearsails_title"),
                    Loc.T("guide_clearsails_body", Mathf.RoundToInt(clearsails * 100f)));
            }

            Cover(covered, Plugin.WetEffect);
            // The wet effect uses the same switch pattern as the obliterator: only the two exact
            // mode names add a card, and anything else adds nothing.
            switch (Plugin.WetEffect == null ? "" : (Plugin.WetEffect.Value ?? ""))
            {
                case "No penalty": Add(cards, Loc.T("guide_wet_title"), Loc.T("guide_wet_body_penalty")); break;
                case "Never applied": Add(cards, Loc.T("guide_wet_title"), Loc.T("guide_wet_body_never")); break;
            }

            Cover(covered, Plugin.ArmourNeverSlowsYou);
            if (On(Plugin.ArmourNeverSlowsYou))
            {
                Add(cards, Loc.T("guide_armour_title"), Loc.T("guide_armour_body"));
            }

            if (BiomeBrightnessChanged())
            {
                Add(cards, Loc.T("guide_biomelight_title"), Loc.T("guide_biomelight_body"));
            }

            Cover(covered, Plugin.NewSettingsStartOff, Plugin.LockSettings);
            if (On(Plugin.LockSettings))
            {
                Add(cards, Loc.T("rest_lock_guide_title"), Loc.T("rest_lock_guide_body"));
            }

            if (LowSpec.Lighter)
            {
                Add(cards, Loc.T("frames_guide_title"), Loc.T("frames_guide_body"));
            }

            Cover(covered, DragonIncubator.Enabled, CraftStations.ChartEnabled,
                  CraftStations.BenchEnabled);
            if (DragonIncubator.On)
            {
                Add(cards, Loc.T("incubator_guide_title"), Loc.T("incubator_guide_body"));
            }
            if (CraftStations.ChartOn)
            {
                Add(cards, Loc.T("station_chart_guide_title"),
                    Loc.T("station_chart_guide_body"));
            }
            if (CraftStations.BenchOn)
            {
                Add(cards, Loc.T("station_runebench_guide_title"),
                    Loc.T("station_runebench_guide_body"));
            }
            Cover(covered, RuneRest.Heads);
            if (RuneDevices.On) Add(cards, Loc.T("rune_guide_title"), RuneGuide.Body());
            // The tutorial card is added directly with Feature false, so it appears in the guide
            // but not in the welcome count.
            if (ZeldaTutorial.Available) cards.Add(new Card { Title = Loc.T("zx_tut_title"), Body = Loc.T("zx_tut_card"), Feature = false });
            if (HallowHunt.On) Add(cards, Loc.T("hallow_pieces_guide_title"), Loc.T("hallow_pieces_guide_body"));

            // The leftovers card comes last and is always informational. With numbers false, or
            // nothing to report, it is left out.
            string numbersLine = numbers ? CachedNumbers(covered) : "";
            if (numbersLine.Length > 0)
            {
                cards.Add(new Card { Title = Loc.T("guide_numbers_title"),
                                     Body = Loc.T("guide_numbers_body", numbersLine), Feature = false });
            }
            return cards;
        }

        // Whether any biome's brightness differs from the default.
        private static bool BiomeBrightnessChanged()
        {
            // Returns at the first biome whose brightness is not about 1; a missing option for a
            // biome is skipped.
            foreach (Heightmap.Biome biome in NightAndFogPatches.Biomes)
            {
                PlayerOption<float> value = NightAndFogPatches.BrightnessFor(biome);
                // Mathf.Approximately tolerates float noise, so a value stored as 0.9999999 still
                // counts as the default of 1.
                if (value != null && !Mathf.Approximately(value.Value, 1f))
                {
                    return true;
                }
            }
            return false;
        }

        private static string Metres(Synced<float> setting)
        {
            // A missing setting reads as 0 metres. The value is rounded to a whole number before
            // the plural lookup, so 12.6 gives 13.
            int value = Mathf.RoundToInt(setting != null ? setting.Value : 0f);
            return Loc.Plural("guide_metres", value);
        }

        private static void Add(List<Card> list, string title, string body)
        {
            // Every card added through here counts toward the welcome. Informational cards are
            // built inline with Feature false instead.
            list.Add(new Card { Title = title, Body = body, Feature = true });
        }

        // Marks a feature card's owning settings as seen, so the leftovers card below does not
        // repeat the same result in raw key and value form.
        private static void Cover(HashSet<string> covered, params ConfigSync.ISyncedEntry[] entries)
        {
            // Null entries are skipped, so a setting that was never created can be passed without
            // checks. Duplicate keys only add once because the set ignores repeats.
            foreach (ConfigSync.ISyncedEntry entry in entries)
            {
                if (entry != null)
                {
                    // Numbers looks keys up as "Section/Key" strings built from each config
                    // definition, so entry.Key is the string that has to match that form for a
                    // setting to be left out.
                    covered.Add(entry.Key);
                }
            }
        }

        // The leftovers line is a list of server settings no feature card mentions. Settings
        // only change when the host dials something, so the line is cached per language and
        // covered count, and cleared from the settings callbacks.
        private static string _numbers;
        /// <summary>
        /// Language and covered count from the last build of the line. A cached line is reused only
        /// while both still match.
        /// </summary>
        private static string _numbersLanguage;
        private static string _numbersCovered;
        private static bool _numbersHooked;

        /// <summary>
        /// Parameterless form, subscribed to ConfigSync.Changed; it only drops the cached line so
        /// the next Cards call rebuilds it.
        /// </summary>
        private static void NumbersStale()
        {
            _numbers = null;
        }

        /// <summary>
        /// EventHandler-shaped form for the config file's SettingChanged and ConfigReloaded events;
        /// it does the same reset.
        /// </summary>
        private static void NumbersStale(object sender, EventArgs args)
        {
            _numbers = null;
        }

        private static string CachedNumbers(HashSet<string> covered)
        {
            // Without a loaded config there is nothing to list. The events are not hooked yet in
            // that case, so a later call with a config hooks them then.
            ConfigFile config = Plugin.Settings;
            if (config == null)
            {
                return "";
            }
            // The three handlers are attached once per process and are never removed. The flag
            // prevents a second subscription on each guide build, which would run every reset more
            // than once.
            if (!_numbersHooked)
            {
                _numbersHooked = true;
                ConfigSync.Changed += NumbersStale;
                config.SettingChanged += NumbersStale;
                config.ConfigReloaded += NumbersStale;
            }
            string language = Loc.Current();
            // The cache key is the covered count as invariant text, together with the language.
            // For example, a rebuild with the same language and the same number of covered keys
            // returns the stored line without scanning the config.
            string fingerprint = covered.Count.ToString(CultureInfo.InvariantCulture);
            if (_numbers == null
                || !string.Equals(language, _numbersLanguage, StringComparison.Ordinal)
                || !string.Equals(fingerprint, _numbersCovered, StringComparison.Ordinal))
            {
                _numbers = Numbers(covered);
                _numbersLanguage = language;
                _numbersCovered = fingerprint;
            }
            return _numbers;
        }

        // Synced server settings whose current value differs from the default, and whose owning
        // feature had no card above. Secrets are excluded.
        private static string Numbers(HashSet<string> covered)
        {
            // Builds the line from scratch over every key in the config file. CachedNumbers is
            // what keeps this scan from running on each guide open.
            ConfigFile config = Plugin.Settings;
            if (config == null)
            {
                return "";
            }
            List<string> lines = new List<string>();
            foreach (ConfigDefinition definition in config.Keys)
            {
                // Built as "Section/Key", the same form the covered set and the ConfigSync lookups
                // use.
                string owner = definition.Section + "/" + definition.Key;
                // Skipped are settings already explained by a card, settings that are not synced
                // and settings Plugin.IsSecret flags, so only shared, non-secret leftovers can be
                // listed.
                if (covered.Contains(owner) || !ConfigSync.IsSynced(owner)
                    || Plugin.IsSecret(definition.Section, definition.Key))
                {
                    continue;
                }
                // The effective value is compared with the default after converting the default to
                // TOML text, trimmed and case-insensitive, so "True" and "true" count as equal. A
                // null effective value is skipped. Any exception for one entry drops only that
                // entry.
                try
                {
                    ConfigEntryBase entry = config[definition];
                    string actual = ConfigSync.EffectiveValue(owner);
                    string def = TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType);
                    if (actual == null || string.Equals(actual.Trim(), def.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    lines.Add(Describe(definition.Key, actual, entry.SettingType));
                }
                catch (Exception)
                {
                }
            }
            // Entries are joined with a comma and a space; an empty result means no leftovers
            // card.
            return string.Join(", ", lines.ToArray());
        }

        private static string Describe(string key, string value, Type type)
        {
            // Booleans become the key plus localized on or off text, and return before the
            // multiplier handling below.
            if (type == typeof(bool))
            {
                return key + " " + (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                    ? Loc.T("guide_on") : Loc.T("guide_off"));
            }
            float number;
            // Floats are reformatted with up to two decimals. For example, "1.500" becomes "1.5"
            // and "0.3333" becomes "0.33". A value that does not parse is kept as given.
            if (type == typeof(float) && float.TryParse(value, NumberStyles.Float,
                                                        CultureInfo.InvariantCulture, out number))
            {
                value = number.ToString("0.##", CultureInfo.InvariantCulture);
            }
            const string multiplier = " multiplier";
            // Keys ending in " multiplier", in any case, drop that word and show the value with an
            // x. For example, "Ship speed multiplier" with 1.5 reads "Ship speed x1.5".
            if (key.EndsWith(multiplier, StringComparison.OrdinalIgnoreCase))
            {
                return key.Substring(0, key.Length - multiplier.Length) + " x" + value;
            }
            return key + " " + value;
        }
    }
}
