// The game's plain stand-in: Piece, a buildable object: its name, category, cost (requirements), station and placement
// rules as held values, and its creator kept in its ZDO.
using System;
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public partial class Piece : StaticTarget
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        BuildingStonework,
        Furniture,
        Feasts,
        Food,
        Meads,
        Max,
        All = 100
    }

    public enum ComfortGroup
    {
        None,
        Fire,
        Bed,
        Banner,
        Chair,
        Table,
        Carpet
    }

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1)
            {
                return m_amount;
            }
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public static List<Piece> s_allPieces = new List<Piece>();
    public static HashSet<Piece> s_allComfortPieces = new HashSet<Piece>();

    public bool m_enabled = true;
    public PieceCategory m_category;
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_canRotate = true;
    public bool m_canBeRemoved = true;
    public bool m_groundPiece;
    public bool m_allowedInDungeons;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_vegetationGroundOnly;
    public bool m_waterPiece;
    public bool m_clipGround;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_noClipping;
    public bool m_onlyInTeleportArea;
    public bool m_allowRotatedOverlap;
    public bool m_canRockJade;
    public bool m_mustBeAboveConnected;
    public float m_spaceRequirement;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_targetNonPlayerBuilt = true;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public int m_extraPlacementDistance;
    public float m_blockRadius;
    public ZNetView m_mustConnectTo;
    public Heightmap.Biome m_onlyInBiome;
    public string m_dlc = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public GameObject m_destroyedLootPrefab;
    public float m_returnResourceHeightOffset = 1f;
    public EffectList m_placeEffect = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public long m_creator;
    [NonSerialized]
    public bool m_invalidPlacementHeightlight;

    public void Awake()
    {
        s_allPieces.Add(this);
        if (m_comfort > 0)
        {
            s_allComfortPieces.Add(this);
        }
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
        }
    }

    public void OnDestroy()
    {
        s_allPieces.Remove(this);
        s_allComfortPieces.Remove(this);
    }

    public bool CanBeRemoved()
    {
        return m_canBeRemoved;
    }

    public bool IsPlacedByPlayer()
    {
        return GetCreator() != 0L;
    }

    public void SetCreator(long uid, PlatformUserID platformUserID = default)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public long GetCreator()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator);
        }
        return m_creator;
    }

    public bool IsCreator()
    {
        long creator = GetCreator();
        return creator != 0L && Game.instance != null && Game.instance.GetPlayerProfile() != null && creator == Game.instance.GetPlayerProfile().GetPlayerID();
    }

    public int GetComfort()
    {
        return m_comfort;
    }

    public GlobalKeys FreeBuildKey()
    {
        return GlobalKeys.NoBuildCost;
    }

    public void SetInvalidPlacementHeightlight(bool enabled)
    {
        m_invalidPlacementHeightlight = enabled;
    }

    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child.CompareTag("snappoint"))
            {
                points.Add(child);
            }
        }
    }

    public void DropResources(HitData hitData = null)
    {
        Container container = GetComponent<Container>();
        foreach (Requirement requirement in m_resources)
        {
            if (requirement.m_resItem == null || !requirement.m_recover)
            {
                continue;
            }
            int amount = requirement.m_amount;
            while (amount > 0)
            {
                // Each stack drops at one point above the piece, and m_destroyedLootPrefab is
                // never used. In the game, when that prefab is set, the resources go into a
                // spawned loot container instead.
                GameObject drop = Instantiate(requirement.m_resItem.gameObject, transform.position + Vector3.up * m_returnResourceHeightOffset, Quaternion.identity);
                ItemDrop item = drop.GetComponent<ItemDrop>();
                int stack = Mathf.Min(amount, Mathf.Max(1, item != null ? item.m_itemData.m_shared.m_maxStackSize : amount));
                if (item != null)
                {
                    item.m_itemData.m_stack = stack;
                }
                amount -= stack;
            }
        }
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allComfortPieces)
        {
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }
}
