using System.Reflection;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    ///   Holds crops to the middle of a plot while the player is holding a
    ///   seed, and says why a crop cannot be planted.
    /// </summary>
    [HarmonyPatch]
    static class PlantingGridPatches
    {
        /// <summary>
        ///   Why the crop would not grow here, set while the ghost is
        ///   updated so the Place press can say it out loud.
        /// </summary>
        static string _why;

        /// <summary>
        /// Resolved once. Any field accessor may be null, and each use checks for that and skips
        /// its step.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

        static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
            SafeAccess.FieldRef<Player, Player.PlacementStatus>("m_placementStatus");

        /// <summary>
        /// A null MethodInfo only skips the ghost colour update; the status is still written.
        /// </summary>
        static readonly MethodInfo SetValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

        // Runs after the game has finished working out where the ghost is
        // and whether it is blocked.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.VeryLow)]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        static void CheckTheCrop(Player __instance)
        {
            // Remote players' ghosts are never touched, and _why keeps its value from the last
            // local update.
            if (__instance == null || __instance != Player.m_localPlayer) return;

            // Cleared on every update so an old reason is never repeated for a spot that is now
            // fine.
            _why = null;

            // FollowTurn runs before the ghost is read, so the checks below see the turned ghost.
            Content.Planting.FollowTurn(__instance);

            GameObject ghost = Ghost != null ? Ghost(__instance) : null;

            // Only ghosts that are shown and carry a Plant are checked; other pieces keep the
            // game's own status.
            if (ghost != null && ghost.activeSelf && Status != null && ghost.GetComponent<Plant>() != null)
            {
                Player.PlacementStatus before = Status(__instance);
                Player.PlacementStatus status = before;

                // FixGhost gets the first word. The biome and sky checks only run when it returns
                // false and the game still found the spot valid.
                if (!Content.SeedBed.FixGhost(__instance, ghost, ref status, out _why) && status == Player.PlacementStatus.Valid)
                {
                    // The ordinary reasons to refuse the spot.
                    _why = CanGrow(ghost);
                    // The biome check has its own status, and every other reason counts as
                    // Invalid.
                    if (_why != null) status = _why == "were the wrong biome" ? Player.PlacementStatus.WrongBiome : Player.PlacementStatus.Invalid;
                }

                // A crop that grows back where it stands keeps another
                // from being planted on top of it.
                if (status == Player.PlacementStatus.Valid && Content.PlantedPickables.Blocks(ghost.GetComponent<Plant>(), ghost.transform.position))
                {
                    // This text has to match a case in SayWhy, or no message is shown.
                    _why = "grows back here";
                    status = Player.PlacementStatus.MoreSpace;
                }

                // The status and the ghost colour are written only when they changed, and always
                // together, so the ghost stays the right colour.
                if (status != before)
                {
                    Status(__instance) = status;
                    SetValid?.Invoke(__instance, new object[] { status == Player.PlacementStatus.Valid });
                }
            }

            Content.Planting.AfterGhost(__instance);
        }

        // The ghost follows the turn before a piece is placed.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        static void TurnBeforePlacing(Player __instance)
        {
            Content.Planting.FollowTurn(__instance);
        }

        // And the turn is kept once it has been placed.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        static void TurnAfterPlacing(Player __instance)
        {
            Content.Planting.KeepTurn(__instance);
        }

        // The click that placed a crop plants the rest of its row, where the ghost's copies stood.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        static void PlantTheRow(Player __instance, Piece piece)
        {
            if (__instance != Player.m_localPlayer || piece == null || !AreaSize.Allowed(AreaSize.Kind.Planting) || Content.Planting.Aside) return;
            Plant plant = piece.GetComponent<Plant>();
            int length = AreaSize.Length(AreaSize.Kind.Planting);
            int width = AreaSize.Width(AreaSize.Kind.Planting);
            if (!Content.Planting.Grid(plant) || length * width <= 1) return;
            Content.Planting.Layout row = Content.Planting.LayoutFor(__instance, Ghost != null ? Ghost(__instance) : null, plant, length, width);
            if (row != null) Content.Planting.PlantGrid(piece.gameObject, row.Centre, row.Along, length, width, __instance.GetInventory(), null, row.Spacing);
        }

        // Every new ghost starts where the game thinks it should, which
        // would make the crop flash in the wrong place for one frame.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
        static void TurnBeforeNewGhost(Player __instance)
        {
            Content.Planting.FollowTurn(__instance);
        }

        // And the turn is kept for the new ghost.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
        static void TurnAfterNewGhost(Player __instance)
        {
            Content.Planting.KeepTurn(__instance);
        }

        static string CanGrow(GameObject ghost)
        {
            // With the option switched off, or before the world generator exists, nothing is
            // refused here.
            if (Plugin.CropsNeedRoom == null || !Plugin.CropsNeedRoom.Value || WorldGenerator.instance == null) return null;

            Plant plant = ghost.GetComponent<Plant>();
            Vector3 position = ghost.transform.position;
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(position);

            Heightmap.Biome allowed = CropPatches.AllowedBiomes(plant.m_biome);
            // None from AllowedBiomes means there is no biome limit. Otherwise the biome at the
            // spot has to share a flag with the allowed set.
            if (allowed != Heightmap.Biome.None && (allowed & biome) == Heightmap.Biome.None) return "were the wrong biome";

            // Then the sky and the warmth at that spot.
            return Content.Planting.SkyAndWarmth(plant, position, biome);
        }

        // The reason for refusing is only known while the ghost is
        // updated, so the player is told it when Place fails.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        static void SayWhy(Player __instance, bool __result)
        {
            // Only a failed placement by the local player with a reason recorded gets a message.
            if (__result || _why == null || __instance != Player.m_localPlayer) return;
            string key;
            switch (_why)
            {
                // These strings must stay the same as the ones CheckTheCrop and SkyAndWarmth
                // return, because the switch matches them text for text.
                case "were too hot": key = "$piece_plant_toohot"; break;
                case "were too cold": key = "$piece_plant_toocold"; break;
                case "were indoors": key = "$piece_plant_nosun"; break;
                case "were the wrong biome": key = "$piece_plant_wrongbiome"; break;
                case "had something in the way": key = "$piece_plant_nospace"; break;
                // The game has no key of its own for this reason, so the mod's own translation is
                // used.
                case "grows back here": key = Loc.T("plant_taken_here"); break;
                // A reason that is not in this list is not shown.
                default: key = null; break;
            }
            if (key != null) __instance.Message(MessageHud.MessageType.Center, key);
        }

        // Hides the guide when the player is not placing, and lets the
        // harvest keep time.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        static void Tidy(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            // The guide is hidden whenever the player leaves build mode or dies, because the ghost
            // updates stop running then.
            if (!__instance.InPlaceMode() || __instance.IsDead()) Content.Planting.Hide();
            // Tick runs every frame for the local player, whether or not they are in build mode.
            Content.Harvest.Tick(__instance);
        }

        /// <summary>
        ///   Lets the seed bed have its say once the plant's health has
        ///   been updated.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(Plant), "UpdateHealth")]
        static void GrowInTheBed(Plant __instance)
        {
            // High priority runs this before other postfixes, which then see the health as the
            // seed bed leaves it.
            Content.SeedBed.AfterHealth(__instance);
        }

        /// <summary>
        ///   Looks at what the player is about to interact with before
        ///   anything is picked.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "Interact", typeof(GameObject), typeof(bool), typeof(bool))]
        static void PickAround(Player __instance, GameObject go, bool hold, bool alt)
        {
            // Runs before the Pickable patches, so the harvest sees what the player targeted
            // before anything is picked.
            Content.Harvest.BeforeInteract(__instance, go, hold, alt);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        static void RememberTheCrop(Pickable __instance, Humanoid character, out Content.Harvest.Replanting __state)
        {
            // What BeforePick returns is handed on to the postfix through __state.
            __state = Content.Harvest.BeforePick(__instance, character);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        static void PlantItAgain(Pickable __instance, Content.Harvest.Replanting __state)
        {
            // A null state means there is nothing to replant for this pick.
            if (__state != null) Content.Harvest.AfterPick(__instance, __state);
        }
    }

    /// <summary>
    ///   The guidance around placing a crop: the nudge keys, the guide
    ///   and the wheel.
    /// </summary>
    [HarmonyPatch]
    static class PlantingGuidePatches
    {
        // The nudge keys are read before placement is updated.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        static void ReadTheNudge(Player __instance, bool takeInput)
        {
            // The keys are read before the original runs, so this frame's placement already uses
            // the nudge.
            Content.PlantingGuide.Keys(__instance, takeInput);
        }

        // And after, so it is put away however that method returns.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        static void PutTheGuideAway(Player __instance)
        {
            Content.PlantingGuide.Tidy(__instance);
        }

        /// <summary>
        /// LowerThanNormal runs the snap after the normal-priority patches and before the Last
        /// guard.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.LowerThanNormal)]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        static void SnapTheCrop(Player __instance)
        {
            // Runs before CheckTheCrop (VeryLow), so the crop is checked at the spot it was
            // snapped to.
            Content.PlantingGuide.Move(__instance);
        }

        // After the grid and the turning.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        static void GuideTheCrop(Player __instance)
        {
            // Last, so the guard sees the ghost after every other mod has moved it.
            Content.PlantingGuide.Guard(__instance);
        }

        // After the wording, so that it is ended whether or not it was shown.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        static void SayWhyNot(Player __instance, bool __result)
        {
            // Called with both results, because the guide has to finish on success as well as
            // failure.
            Content.PlantingGuide.AfterPlace(__instance, __result);
        }

        // The scroll wheel is kept from the game while the guide wants it.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
        static void KeepTheWheel(ref float __result)
        {
            // Changing the result here hides the wheel from every caller that reads it through
            // ZInput.
            Content.PlantingGuide.EatWheel(ref __result);
        }
    }
}
