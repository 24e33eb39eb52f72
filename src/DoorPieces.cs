using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

// The two pieces themselves, clones of Valheim's own floors. Each registration is
// logged, and skipped on its own.
internal static class DoorPieces
{
    internal const string PlateName = "MP_PressurePlate";

    internal const string LiftName = "MP_Lift";

    private static readonly List<Piece> PlatePieces = new List<Piece>();

    private static readonly List<Piece> LiftPieces = new List<Piece>();

    /// <summary>
    /// Keeps repeated Register calls from subscribing Apply more than once.
    /// </summary>
    private static bool _hooked;

    internal static void Register()
    {
        BuildPlate();
        BuildLift();

        if (!_hooked)
        {
            _hooked = true;
            ConfigSync.Changed += Apply;

            // The toggle is applied again whenever Jotunn registers the pieces.
            PieceManager.OnPiecesRegistered += Apply;
        }

        // Applied once now as well, so the toggles hold before any later config or registration
        // event.
        Apply();
    }

    internal static void Apply()
    {
        foreach (Piece piece in PlatePieces)
        {
            if (piece != null)
            {
                piece.m_enabled = PackDoors.PlatesOn;
            }
        }

        foreach (Piece piece in LiftPieces)
        {
            if (piece != null)
            {
                piece.m_enabled = PackDoors.LiftsOn;
            }
        }
    }

    private static void BuildPlate()
    {
        GameObject prefab = Clone(PlateName, "wood_floor_1x1");
        if (prefab == null)
        {
            return;
        }

        // The floor's snap points are removed and every other child is shrunk to
        // plate size.
        Transform transform = prefab.transform;
        // Walks backwards because DestroyImmediate removes the child at once and would shift the
        // indices still ahead.
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Transform child = transform.GetChild(i);
            if (child.CompareTag("snappoint"))
            {
                Object.DestroyImmediate(child.gameObject);
                continue;
            }

            Vector3 scale = child.localScale;
            // Every remaining child keeps 80% of its width and depth and 45% of its height, so a 1
            // m tile becomes 0.8 m across.
            child.localScale = new Vector3(scale.x * 0.8f, scale.y * 0.45f, scale.z * 0.8f);
        }

        prefab.AddComponent<PlatePiece>();

        Add(prefab, "doors_plate_name", "doors_plate_desc", PlatePieces, new RequirementConfig[]
        {
            new RequirementConfig { Item = "Wood", Amount = 4, Recover = true },
            new RequirementConfig { Item = "BronzeNails", Amount = 2, Recover = true }
        });
    }

    private static void BuildLift()
    {
        GameObject prefab = Clone(LiftName, "wood_floor");
        if (prefab == null)
        {
            return;
        }

        prefab.AddComponent<LiftPiece>();

        Add(prefab, "doors_lift_name", "doors_lift_desc", LiftPieces, new RequirementConfig[]
        {
            new RequirementConfig { Item = "FineWood", Amount = 10, Recover = true },
            new RequirementConfig { Item = "BronzeNails", Amount = 20, Recover = true },
            new RequirementConfig { Item = "Chain", Amount = 2, Recover = true }
        });
    }

    private static GameObject Clone(string name, string from)
    {
        if (PrefabManager.Instance.GetPrefab(from) == null)
        {
            // The game renamed or removed the piece this clone came from. Leaving the
            // piece out of the build menu is a missing feature, not a reason to lose
            // the rest of the pack.
            Plugin.Log.LogWarning($"CysaRa could not find the game's {from}, so {name} stays out of the build menu. Nothing else is affected.");
            return null;
        }

        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, from);
        // Both a Piece and a ZNetView are required, and a clone without either is dropped rather
        // than registered half-built.
        if (prefab == null || prefab.GetComponent<Piece>() == null || prefab.GetComponent<ZNetView>() == null)
        {
            Plugin.Log.LogWarning($"CysaRa could not make {name} from the game's {from}, so it stays out of the build menu. Nothing else is affected.");
            return null;
        }

        return prefab;
    }

    private static void Add(
        GameObject prefab,
        string nameKey,
        string descKey,
        List<Piece> into,
        RequirementConfig[] needs)
    {
        CustomPiece piece = new CustomPiece(
            prefab,
            false,
            new PieceConfig
            {
                Name = Loc.Token(nameKey),
                Description = Loc.Token(descKey),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Requirements = needs
            });

        // Only pieces that registered go in the list, so Apply never touches a failed one.
        if (PieceManager.Instance.AddPiece(piece) && piece.Piece != null)
        {
            into.Add(piece.Piece);
            Plugin.Log.LogInfo($"Registered {prefab.name}.");
        }
    }

    private static readonly System.Func<PrivateArea, bool> AreaEnabled =
        SafeAccess.Call<System.Func<PrivateArea, bool>>(typeof(PrivateArea), "IsEnabled", System.Type.EmptyTypes);

    private static readonly System.Func<PrivateArea, long, bool> AreaPermits =
        SafeAccess.Call<System.Func<PrivateArea, long, bool>>(typeof(PrivateArea), "IsPermitted", new System.Type[] { typeof(long) });

    private static readonly System.Reflection.FieldInfo AreasField =
        HarmonyLib.AccessTools.Field(typeof(PrivateArea), "m_allAreas");

    // Asks Valheim's own list of wards. Only enabled wards count, and with the list
    // unreadable nothing is refused.
    internal static bool WardAllows(Vector3 point, long playerId)
    {
        if (AreaEnabled == null || AreaPermits == null || AreasField?.GetValue(null) is not List<PrivateArea> areas)
        {
            return true;
        }

        bool permitted = false;
        bool blocked = false;

        foreach (PrivateArea area in areas)
        {
            // Distance is measured flat in XZ, so height above or below a ward does not matter. A
            // point exactly on the radius counts as outside.
            if (area == null || !AreaEnabled(area) || Utils.DistanceXZ(area.transform.position, point) >= area.m_radius)
            {
                continue;
            }

            Piece creator = area.GetComponent<Piece>();
            // Player id 0 is never permitted, so an unknown player counts as blocked by every ward
            // covering the point.
            if (playerId != 0 && ((creator != null && creator.GetCreator() == playerId) || AreaPermits(area, playerId)))
            {
                permitted = true;
            }
            else
            {
                blocked = true;
            }
        }

        // One ward that lets the player in outweighs any that block. With no ward covering the
        // point, everyone passes.
        return permitted || !blocked;
    }

    internal static bool WardCovers(Vector3 point)
    {
        // Unlike WardAllows, an unreadable list here counts as no cover, so MayEdit then refuses
        // other players' pieces.
        if (AreaEnabled == null || AreasField?.GetValue(null) is not List<PrivateArea> areas)
        {
            return false;
        }

        foreach (PrivateArea area in areas)
        {
            if (area != null && AreaEnabled(area)
                && Utils.DistanceXZ(area.transform.position, point) < area.m_radius)
            {
                return true;
            }
        }

        return false;
    }

    // A player edits their own pieces and anything no one owns, and another player's
    // piece only where a ward covers it and lets them in.
    internal static bool MayEdit(Piece piece, long playerId)
    {
        if (piece == null || playerId == 0)
        {
            return false;
        }

        long creator = piece.GetCreator();
        if (creator == playerId || creator == 0)
        {
            return true;
        }

        Vector3 point = piece.transform.position;
        // Both checks are needed, because WardAllows alone would let anyone edit where no ward
        // stands.
        return WardCovers(point) && WardAllows(point, playerId);
    }

    // Which player a peer's remote call speaks for.
    internal static long PlayerOf(long sender)
    {
        // The call came from this client itself, so the local player is the one speaking.
        if (sender == ZDOMan.GetSessionID())
        {
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        }

        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null)
            {
                continue;
            }

            ZNetView player_view = player.GetComponent<ZNetView>();
            // A peer owns its own character's ZDO, so the owner id identifies whose character it
            // is.
            if (player_view != null && player_view.IsValid() && player_view.GetZDO().GetOwner() == sender)
            {
                return player.GetPlayerID();
            }
        }

        // On the server, the peer's character ZDO is looked up directly.
        if (ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDO character = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            if (character != null)
            {
                return character.GetLong(ZDOVars.s_playerID, 0);
            }
        }

        // 0 means the player could not be identified, and MayEdit refuses that.
        return 0;
    }

    // The key hint lines, built the way the game builds its own: the key goes between the
    // "[" and the space, and the colour tags wrap the key name only.
    internal static string Key(bool alt)
    {
        return alt
            ? "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] "
            : "[<color=yellow><b>$KEY_Use</b></color>] ";
    }

    internal static string OnOff(bool on)
    {
        return Loc.T(on ? "doors_on" : "doors_off");
    }
}
