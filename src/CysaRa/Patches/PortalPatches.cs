using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Portal tiers, stations, the destination picker and the portal setup, plus
    /// bringing tames and companions along when the local player uses a portal.
    /// </summary>
    [HarmonyPatch]
    static class PortalPatches
    {
        /// <summary>
        /// Tames use the configured portal radius instead; this is the floor for companions, raised
        /// to the recall distance when that is larger.
        /// </summary>
        const float FollowRange = 15f;

        // Set while the player is going through a portal, so that TeleportTo
        // knows the jump came from a portal and not from anything else.
        [ThreadStatic]
        static bool _throughPortal;

        // The left-behind hint is shown once, and the log only when the line changes.
        static bool _toldLeftBehind;
        /// <summary>
        /// Starts empty, so the first trip with anyone in range always logs.
        /// </summary>
        static string _lastTripLog = "";

        /// <summary>
        /// Runs a jump that did not come through TeleportWorld as a portal trip, so BringFollowers
        /// still brings followers along. The flag is cleared even when the trip throws.
        /// </summary>
        internal static bool AsPortalTrip(Func<bool> trip)
        {
            _throughPortal = true;
            try { return trip(); } finally { _throughPortal = false; }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Awake")]
        static void KnowTieredPortals(Game __instance) => TieredPortals.AddToPortalList(__instance);

        /// <summary>
        /// Gives every portal its glow.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(TeleportWorld), "Awake")]
        static void AddPortalGlow(TeleportWorld __instance) => PortalGlow.Attach(__instance);

        /// <summary>
        /// Runs after vanilla's update, so the glow can undo whatever the update just changed.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(TeleportWorld), "Update")]
        static void KeepPortalGlowing(TeleportWorld __instance) => PortalGlow.AfterUpdate(__instance);

        // Lets the glow decide whether a portal's swirl may be switched off.
        [HarmonyPrefix, HarmonyPatch(typeof(EffectFade), "SetActive")]
        static void KeepSwirlGoing(EffectFade __instance, ref bool active) => PortalGlow.BeforeFade(__instance, ref active);

        // The portal's level is read here, before anything moves. A connected portal
        // used by the local player can refuse the trip on what the player carries.
        [HarmonyPrefix, HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        static bool PortalIn(TeleportWorld __instance, Player player)
        {
            // Current is set before the refusal check and before vanilla runs. It is reset in the
            // finalizer even on refusal, because Harmony runs finalizers when a prefix skips the
            // original too.
            int tier = TieredPortals.LevelOf(__instance);
            TieredPortals.Current = tier;
            // Only a connected portal refuses, so an unpaired portal never shows a refusal for a
            // trip that could not happen anyway.
            if (player != null && player == Player.m_localPlayer && Connected(__instance))
            {
                string refusal = PortalTravel.Refusal(player, tier, __instance.m_allowAllItems, false);
                if (refusal != null)
                {
                    PortalTravel.Refuse(player, refusal);
                    // Skips vanilla, so no teleport starts and BeginTrip is never called. EndTrip
                    // in the finalizer must therefore cope with no trip having begun.
                    return false;
                }
            }
            // Stays set through vanilla's TeleportTo call, which BringFollowers reads as a postfix
            // inside this same call.
            _throughPortal = true;
            PortalTravel.BeginTrip(tier, __instance.m_allowAllItems, false);
            return true;
        }

        /// <summary>
        /// A finalizer runs even when vanilla Teleport throws, so the flag, the level and the trip
        /// are always cleared. Returning the exception unchanged rethrows it.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        static Exception PortalOut(Exception __exception)
        {
            // The flag is thread static; it is cleared on the same thread that set it.
            _throughPortal = false;
            TieredPortals.Current = 0;
            PortalTravel.EndTrip();
            return __exception;
        }

        static bool Connected(TeleportWorld portal)
        {
            ZNetView view = portal != null ? portal.GetComponent<ZNetView>() : null;
            // An empty connection id means the portal is unpaired.
            return view != null && view.IsValid() && view.GetZDO() != null &&
                   !view.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();
        }

        /// <summary>
        /// Stations never pair at random: a result that is a station, or a search
        /// made from a station, finds nothing.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Game), "FindRandomUnconnectedPortal")]
        static void StationsNeverPair(ZDO skip, ref ZDO __result)
        {
            // Nothing was found, so there is nothing to veto.
            if (__result == null) return;
            if (TieredPortals.IsStationPrefab(__result.GetPrefab()) ||
                (skip != null && TieredPortals.IsStationPrefab(skip.GetPrefab())))
                __result = null;
        }

        /// <summary>
        /// Runs before vanilla's teleport timer ticks, so a changed wait time applies on this
        /// frame.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "UpdateTeleport")]
        static void FasterTeleport(Player __instance, float dt)
        {
            PortalTravel.BeforeTeleportUpdate(__instance, dt);
            TeleportLanding.Before(__instance);
        }

        /// <summary>
        /// After each teleport update, finishes the trip and the landing.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "UpdateTeleport")]
        static void HitchCartOnLanding(Player __instance)
        {
            // Runs after vanilla has advanced the teleport, so a finished jump is seen on the same
            // frame.
            PortalTravel.AfterTeleportUpdate(__instance);
            TeleportLanding.After(__instance);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "UseItem")]
        static bool UseTravelStone(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Any other item goes to vanilla unchanged.
            if (!TravelStone.Is(item)) return true;

            Player player = __instance as Player;
            // Only the local player's use is taken over; other humanoids use the item the vanilla
            // way.
            if (player == null || player != Player.m_localPlayer) return true;

            // Like vanilla teleport items, close the inventory before the gate
            // starts waiting, or the UI sits on top of the black screen.
            if (InventoryGui.IsVisible() && InventoryGui.instance != null)
                InventoryGui.instance.Hide();

            TravelStone.Use(player);
            // Skips vanilla's use, so the stone is not also consumed or equipped by the game.
            return false;
        }

        /// <summary>
        /// Marks which portal level is being checked while a portal updates.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        static void CheckingPortal(TeleportWorld __instance) => TieredPortals.Current = TieredPortals.LevelOf(__instance);

        /// <summary>
        /// Clears the level even when UpdatePortal throws, so a later check does not read a stale
        /// level.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        static Exception CheckedPortal(Exception __exception)
        {
            TieredPortals.Current = 0;
            return __exception;
        }

        /// <summary>
        /// Adds the portal's tier, perks, setup and picker lines to its hover text.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
        static void DescribePortal(TeleportWorld __instance, ref string __result)
        {
            int tier = TieredPortals.LevelOf(__instance);
            // Level 4 is the station level here, matching Describe(4) in StationHover.
            if (tier == 4 && PortalTravel.StationsOn && Localization.instance != null)
            {
                __result = StationHover(__instance);
                return; // A station is one way, so the pairing lines do not apply.
            }

            // When portals carry everything, the tier limit line would be meaningless, so it is
            // left out.
            if (tier > 0 && !Plugin.PortalsCarryEverything.Value)
                __result = __result + "\n" + TieredPortals.Describe(tier);

            // The perks line only shows on a portal that holds items back.
            bool restricted = !__instance.m_allowAllItems;
            if (restricted && (PortalTravel.ByTier || PortalTravel.TollShare(tier) > 0f))
            {
                string perks = PortalTravel.Perks(tier);
                if (perks.Length > 0) __result = __result + "\n" + Loc.T("portals_perks_line", perks);
            }

            // These Replace calls only hit when the localized key labels match vanilla's hover
            // text exactly; otherwise the text is left as it was.
            if (PortalSetup.On && Localization.instance != null && !TieredPortals.IsStation(__instance))
            {
                __result = __result + PortalSetup.HoverLines(__instance);
                string use = "[<color=yellow><b>" + Localization.instance.Localize("$KEY_Use") + "</b></color>]";
                string altUse = "[<color=yellow><b>" + Localization.instance.Localize("$KEY_AltPlace + $KEY_Use") + "</b></color>]";
                string setTag = Localization.instance.Localize("$piece_portal_settag");
                string setup = Loc.T("portalsetup_hover_use");
                // With the picker on, the rename line becomes the setup line. Without it, Use
                // opens setup and Alt + Use keeps the rename.
                __result = Plugin.PortalDestinationPicker.Value
                    ? __result.Replace(setTag, setup)
                    : __result.Replace(use + " " + setTag, use + " " + setup + "\n" + altUse + " " + setTag);
            }

            if (Plugin.PortalDestinationPicker.Value && Localization.instance != null)
            {
                // When the picker takes plain Use, vanilla's Use label is moved onto Alt + Use and
                // a picker line is added under it.
                if (PickerOnUse)
                {
                    string plain = "[<color=yellow><b>" + Localization.instance.Localize("$KEY_Use") + "</b></color>]";
                    string altered = "[<color=yellow><b>" + Localization.instance.Localize("$KEY_AltPlace + $KEY_Use") + "</b></color>]";
                    __result = __result.Replace(plain, altered) + "\n" + plain + " " + Loc.T("newest_portal_choose");
                }
                else
                    __result = __result + Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ") +
                        Loc.T("newest_portal_choose");
            }
        }

        // Names the station by the text the player gave it, then its tier line and
        // what Use and Alt + Use do on it.
        static string StationHover(TeleportWorld portal)
        {
            // Rich text tags are stripped so markup in a name does not reach the hover. A null
            // text counts as no name.
            string name = System.Text.RegularExpressions.Regex.Replace(portal.GetText() ?? "", "<.*?>", "").Trim();
            string head = Loc.T("featb_tier_station_name") + (name.Length > 0 ? ": " + name : "");
            string plain = "[<color=yellow><b>" + Localization.instance.Localize("$KEY_Use") + "</b></color>] ";
            string altered = "[<color=yellow><b>" + Localization.instance.Localize("$KEY_AltPlace + $KEY_Use") + "</b></color>] ";
            return head + "\n" + TieredPortals.Describe(4) + "\n" +
                plain + Loc.T("portals_station_choose") + "\n" +
                altered + Loc.T("portals_station_name");
        }

        /// <summary>
        /// Null while the setting is not yet bound, which reads as off.
        /// </summary>
        static bool PickerOnUse
        {
            get { return Plugin.PortalPickerOnUse != null && Plugin.PortalPickerOnUse.Value; }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(TeleportWorld), "Interact")]
        static bool ChooseDestination(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            // On a station, Use opens the picker. This is checked before the portal setup,
            // which would otherwise take the key on a station too.
            if (!hold && human != null && human == Player.m_localPlayer && PortalTravel.StationsOn && TieredPortals.IsStation(__instance))
            {
                // Alt + Use passes through to vanilla, which opens the rename dialog.
                if (alt) return true;
                PortalPicker.Open(__instance);
                __result = true;
                return false;
            }

            // Setup takes Alt + Use when the picker sits on Use and plain Use when it does not, so
            // the two never share a key.
            if (!hold && human != null && human == Player.m_localPlayer && PortalSetup.On && !TieredPortals.IsStation(__instance))
            {
                if (Plugin.PortalDestinationPicker.Value ? alt == PickerOnUse : !alt)
                {
                    PortalSetup.Open(__instance);
                    __result = true;
                    return false;
                }
            }

            // Anything the picker does not claim, such as a hold, the wrong key or the picker
            // being off, falls through to vanilla.
            if (hold || alt == PickerOnUse || !Plugin.PortalDestinationPicker.Value) return true;
            if (human == null || human != Player.m_localPlayer) return true;
            PortalPicker.Open(__instance);
            __result = true;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Menu), "Update")]
        static bool EscapeClosesPicker()
        {
            // While neither window is open, the menu behaves as in vanilla.
            if (!PortalPicker.IsOpen && !PortalSetup.IsOpen) return true;
            if (Keys.ZDown(KeyCode.Escape) || Keys.ButtonDown("JoyButtonB"))
            {
                PortalPicker.Close();
                PortalSetup.Close();
            }
            // The menu update is skipped for the whole time a window is open, not just on the
            // closing frame, so Escape never opens the pause menu over it.
            return false;
        }

        /// <summary>
        /// After a successful portal jump by the local player, brings along the tames
        /// and companions that qualify, and logs why each one in range did or did not.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "TeleportTo")]
        static void BringFollowers(Player __instance, Vector3 pos, Quaternion rot, bool __result)
        {
            // Only a portal jump the game accepted, for the local player, brings anyone along.
            if (!_throughPortal || !__result || __instance != Player.m_localPlayer) return;
            // AfterTrip may move pos; followers are placed around the adjusted spot.
            bool faced = PortalTravel.AfterTrip(__instance, ref pos, rot);

            bool followsEnabled = Plugin.TamesFollowThroughPortals.Value;
            float recallRange = Plugin.CompanionRecallDistance != null ? Plugin.CompanionRecallDistance.Value : 0f;
            // Companions come along when recall is on; tames only when following is on.
            if (!followsEnabled && recallRange <= 0f) return;

            // Read what this portal carries once, so the log and the move cannot disagree.
            var trip = PortalTravel.Current;
            // With no trip recorded, the level counts as 0 and nothing counts as carried freely.
            int tier = trip != null ? trip.Level : 0;
            bool everything = trip != null && trip.AllowAll;
            bool tamesGo = followsEnabled && PortalTravel.TamesAt(tier);
            string tameMode = PortalTravel.TameMode;

            float radius = PortalTravel.Radius;
            int limit = PortalTravel.Limit;
            Vector3 centre = __instance.transform.position;
            Vector3 ahead = rot * Vector3.forward;
            ahead.y = 0f;
            // Followers gather 2 m ahead of the facing direction. A nearly vertical facing, with
            // squared flat length at or below 0.01, falls back to the landing point.
            Vector3 front = faced && ahead.sqrMagnitude > 0.01f ? pos + ahead.normalized * 2f : pos;
            string playerName = __instance.GetPlayerName();

            int inRange = 0, following = 0, moved = 0, carried = 0;
            bool sawLoose = false;
            bool heldByTier = false;
            List<string> held = new List<string>();
            List<string> seen = new List<string>();
            // Iterates over a copy, since moving creatures may change the live list. Sorting
            // nearest first means the creature limit keeps the closest tames.
            foreach (Character item in new List<Character>(Character.GetAllCharacters())
                .Where(c => c != null).OrderBy(c => Vector3.Distance(c.transform.position, centre)))
            {
                // Only tamed, living creatures that are not players are considered.
                if (item == null || item.IsPlayer() || !item.IsTamed() || item.IsDead()) continue;
                bool isCompanion = item.m_group == "CysaRaCompanion";
                bool takeIt = isCompanion ? recallRange > 0f || followsEnabled : followsEnabled;
                // For example, with a recall distance of 40 a companion within 40 m comes; with a
                // recall distance of 10 the 15 m floor applies. Its owner's recall reach of 20 brings
                // 40 in to 20.
                float withinReach = isCompanion
                    ? (recallRange > 0f ? Mathf.Max(FollowRange, CompanionPrefs.Capped(CompanionPrefs.Of(item).Recall, recallRange)) : FollowRange)
                    : radius;
                float distance = Vector3.Distance(item.transform.position, centre);
                if (!takeIt || distance > withinReach) continue;

                inRange++;
                string name = TameLabel(item) + " " + distance.ToString("0.0") + "m";
                if (!isCompanion && !tamesGo)
                {
                    heldByTier = true;
                    seen.Add(name + " stayed: this portal is below Iron, and Portal perks follow tiers keeps tames for Iron and up");
                    continue;
                }
                if (!isCompanion && !PortalTravel.KindAllowed(item))
                {
                    seen.Add(name + " stayed: left out by the portal settings");
                    continue;
                }

                MonsterAI ai = item.GetComponent<MonsterAI>();
                if (ai == null)
                {
                    seen.Add(name + " stayed: no MonsterAI, cannot follow");
                    continue;
                }

                // The follow value on the creature's zdo names the player it follows.
                ZNetView view = item.GetComponent<ZNetView>();
                // An empty string means nobody is being followed.
                string owner = view != null && view.GetZDO() != null
                    ? view.GetZDO().GetString(ZDOVars.s_follow, string.Empty) : string.Empty;
                bool traveller = ai.GetFollowTarget() == __instance.gameObject;
                bool ownedBy = owner == playerName;

                // A companion follows only its own player; an empty owner means it was told to
                // stay.
                if (isCompanion && !ownedBy)
                {
                    seen.Add(name + " stayed: " + (string.IsNullOrEmpty(owner)
                        ? "told to stay or working" : "following " + owner));
                    continue;
                }
                // A tame that is not following can still come in the All tamed mode, or in
                // Following and named mode when it is named. Companions never take this path.
                if (!traveller && !ownedBy)
                {
                    if (!string.IsNullOrEmpty(owner))
                    {
                        seen.Add(name + " stayed: following " + owner);
                        continue;
                    }
                    if (isCompanion || !(tameMode == "All tamed" || (tameMode == "Following and named" && PortalTravel.IsNamed(item))))
                    {
                        Tameable petted = item.GetComponent<Tameable>();
                        bool commandOnly = petted != null && !petted.m_commandable;
                        seen.Add(name + " stayed: not following" + (commandOnly
                            ? ", the game only lets you pet it so it follows only after the use key follow command"
                            : string.Empty));
                        sawLoose = true;
                        continue;
                    }
                }

                // The limit counts only tames actually moved; companions never count toward it.
                if (!isCompanion && limit > 0 && carried >= limit) { seen.Add(name + " stayed: Portal creature limit reached"); continue; }
                if (PetPacks.HeldAtPortal(item, tier, everything))
                {
                    seen.Add(name + " stayed: its pet pack holds things this portal will not take");
                    held.Add(item.GetHoverName());
                    continue;
                }
                following++;

                // Vanilla drops anyone past its unsummon distance off the leash;
                // after a portal jump that limit must stop applying.
                Tameable tameable = item.GetComponent<Tameable>();
                // Zero turns the leash check off, so the jump distance does not release the
                // follower.
                if (tameable != null && tameable.m_unsummonDistance > 0f)
                    tameable.m_unsummonDistance = 0f;

                // One ring around the spot in front of the player.
                float spread = moved * 60f * Mathf.Deg2Rad;
                // Six spots 60 degrees apart at 2 m. A seventh follower lands on the first spot
                // again, since the angle wraps.
                Vector3 spot = front + new Vector3(Mathf.Cos(spread), 0f, Mathf.Sin(spread)) * 2f;
                if (CreatureMover.Move(item, spot, rot))
                {
                    moved++;
                    if (!isCompanion) carried++;
                    seen.Add(name + " came through");
                }
                else
                    seen.Add(name + " stayed: following but could not be moved, no valid network view");
            }

            // Only logged when something was in range and the line differs from the last one, so
            // repeated trips do not flood the log.
            LogTrip(playerName, inRange, following, moved, seen);
            if (moved > 0)
                __instance.Message(MessageHud.MessageType.TopLeft, Loc.Plural("newest_portal_companions", moved));
            // The tier reason takes precedence over the not-following hint, which is shown once
            // per session.
            if (heldByTier) PortalTravel.TellTierHeldTames(__instance);
            else if (sawLoose && followsEnabled && !_toldLeftBehind)
            {
                _toldLeftBehind = true;
                __instance.Message(MessageHud.MessageType.Center, Loc.T("pets_portal_left_behind"));
            }
            if (held.Count > 0)
                __instance.Message(MessageHud.MessageType.Center, held.Count == 1
                    ? Loc.T("petpack_portal_stayed", held[0])
                    : Loc.T("petpack_portal_stayed_many", string.Join(", ", held.ToArray())));
        }

        /// <summary>
        /// For example, "Wolf(Clone)" becomes "Wolf". A name that starts with "(Clone)" is kept
        /// whole.
        /// </summary>
        static string TameLabel(Character item)
        {
            string name = item.gameObject.name;
            int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return cut > 0 ? name.Substring(0, cut) : name;
        }

        // The log reads as a problem report: every tame in range with what happened
        // to it, so a miss is visible without stepping through the code.
        static void LogTrip(string playerName, int inRange, int following, int moved, List<string> seen)
        {
            if (inRange == 0) return;
            // At most 12 entries are listed; the rest are counted in "and N more".
            int shown = Mathf.Min(seen.Count, 12);
            string line = "Portal trip by " + playerName + ": " + inRange + " tame(s) in range, " +
                following + " following, " + moved + " came through. " +
                string.Join("; ", seen.GetRange(0, shown).ToArray()) +
                (seen.Count > shown ? "; and " + (seen.Count - shown) + " more" : string.Empty);
            if (line == _lastTripLog) return;
            _lastTripLog = line;
            Plugin.Log.LogInfo(line);
        }
    }
}
