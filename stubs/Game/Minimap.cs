// The game's plain stand-in: Minimap, the map with its pins (kept in m_pins), its mode and the explored grid.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
        Hildir1,
        Hildir2,
        Hildir3
    }

    public enum MapSharing
    {
        None,
        Everyone,
        Friends
    }

    public class PinNameData
    {
        public PinData ParentPin;
        public TMP_Text PinNameText;
        public GameObject PinNameGameObject;
        public RectTransform PinNameRectTransform;

        public PinNameData(PinData pin)
        {
            ParentPin = pin;
        }

        public void SetTextAndGameObject(GameObject text)
        {
            PinNameGameObject = text;
            PinNameText = text != null ? text.GetComponentInChildren<TMP_Text>() : null;
            if (PinNameText != null && ParentPin != null)
            {
                PinNameText.text = Localization.instance.Localize(ParentPin.m_name);
            }
            PinNameRectTransform = text != null ? text.GetComponent<RectTransform>() : null;
        }
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public PlatformUserID m_author;
        public bool m_checked;
        public bool m_doubleSize;
        public bool m_animate;
        public float m_worldSize;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;

        public PinData()
        {
            m_NamePinData = new PinNameData(this);
        }
    }

    public static Minimap m_instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootLarge;
    public TMP_Text m_biomeNameLarge;
    public RectTransform m_largeShipMarker;
    public RectTransform m_smallMarker;
    public RectTransform m_largeMarker;
    public Toggle m_publicPosition;
    public GameObject m_sharedMapHint;
    public Image m_selectedIcon0;
    public Image m_selectedIcon1;
    public Image m_selectedIcon2;
    public Image m_selectedIcon3;
    public Image m_selectedIcon4;
    public Image m_selectedIconDeath;
    public Image m_selectedIconBoss;
    public Sprite m_pingIcon;
    public TMP_InputField m_nameInput;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_minZoom = 0.01f;
    public float m_maxZoom = 1f;
    public float m_largeZoom = 0.1f;
    public float m_smallZoom = 0.01f;
    public float m_exploreInterval = 2f;
    public float m_exploreRadius = 100f;
    public float m_removeRadius = 128f;
    public float m_pinSizeSmall = 32f;
    public float m_pinSizeLarge = 48f;
    public MapMode m_mode;
    public float m_exploreTimer;
    public Texture2D m_fogTexture;
    public Texture2D m_heightTexture;
    public bool m_hasGenerated;
    public BitArray m_explored;
    public BitArray m_exploredOthers;
    public List<PinData> m_pins = new List<PinData>();
    public Dictionary<Vector3, PinData> m_locationPins = new Dictionary<Vector3, PinData>();
    public List<PinData> m_pingPins = new List<PinData>();
    public List<PinData> m_shoutPins = new List<PinData>();
    public bool m_pinUpdateRequired;
    public float m_pauseUpdate;
    public Vector3 m_mapOffset;

    public static Minimap instance => m_instance;

    public float LargeZoom
    {
        get => m_largeZoom;
        set => m_largeZoom = Mathf.Clamp(value, m_minZoom, m_maxZoom);
    }

    public float SmallZoom
    {
        get => m_smallZoom;
        set => m_smallZoom = Mathf.Clamp(value, m_minZoom, m_maxZoom);
    }

    [Serializable]
    public struct SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    [Serializable]
    public struct LocationSpriteData
    {
        public string m_name;
        public Sprite m_icon;
    }

    public void Awake()
    {
        m_instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
    }

    public void Start()
    {
        SetMapMode(MapMode.Small);
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsOpen()
    {
        return m_instance != null && m_instance.m_mode == MapMode.Large;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InTextInput()
    {
        return m_instance != null && m_instance.m_mode == MapMode.Large && m_instance.m_nameInput != null && m_instance.m_nameInput.isFocused;
    }

    /// <summary>
    /// Only exploring and the dirty-pin flag run here; the game's Update also reads the map keys
    /// that open, close and zoom the map.
    /// </summary>
    public void Update()
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        if (m_pauseUpdate > 0f)
        {
            m_pauseUpdate -= Time.deltaTime;
            return;
        }
        float deltaTime = Time.deltaTime;
        UpdateExplore(deltaTime, Player.m_localPlayer);
        UpdateDynamicPins(deltaTime);
        if (m_pinUpdateRequired)
        {
            m_pinUpdateRequired = false;
            UpdatePins();
        }
        UpdatePlayerMarker(Player.m_localPlayer, Player.m_localPlayer.transform.rotation);
    }

    public void PauseUpdateTemporarily()
    {
        m_pauseUpdate = 0.1f;
    }

    public void Reset()
    {
        for (int index = 0; index < m_explored.Length; index++)
        {
            m_explored[index] = false;
            m_exploredOthers[index] = false;
        }
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_smallRoot != null)
        {
            m_smallRoot.SetActive(mode == MapMode.Small);
        }
        if (m_largeRoot != null)
        {
            m_largeRoot.SetActive(mode == MapMode.Large);
        }
        m_pinUpdateRequired = true;
    }

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        CenterMap(point);
    }

    public void CenterMap(Vector3 centerPoint)
    {
        m_mapOffset = centerPoint;
    }

    /// <summary>
    /// Empty in this stub, so neither map marker follows the player, unlike the game.
    /// </summary>
    public void UpdatePlayerMarker(Player player, Quaternion playerRot)
    {
    }

    public void UpdateDynamicPins(float dt)
    {
    }

    public void UpdateLocationPins(float dt)
    {
    }

    /// <summary>
    /// Empty here, so Update clears m_pinUpdateRequired without building any pin icons, while the
    /// game creates and places the pin UI at this point.
    /// </summary>
    public void UpdatePins()
    {
    }

    public void UpdatePingPins()
    {
        m_pingPins.Clear();
        if (Chat.instance == null)
        {
            return;
        }
        var pings = new List<Chat.WorldTextInstance>();
        Chat.instance.GetPingWorldTexts(pings);
        foreach (Chat.WorldTextInstance ping in pings)
        {
            m_pingPins.Add(new PinData { m_type = PinType.Ping, m_name = ping.m_name, m_pos = ping.m_position, m_icon = m_pingIcon });
        }
    }

    public void UpdateShoutPins()
    {
        m_shoutPins.Clear();
        if (Chat.instance == null)
        {
            return;
        }
        foreach (Chat.WorldTextInstance text in Chat.instance.m_worldTexts)
        {
            if (text.m_type == Talker.Type.Shout)
            {
                m_shoutPins.Add(new PinData { m_type = PinType.Shout, m_name = text.m_name, m_pos = text.m_position });
            }
        }
    }

    // The map point under a screen point: the large map shows m_largeZoom of the world around m_mapOffset.
    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        // The whole screen stands for the large map here, not the rectangle of the large map image
        // as in the game, so points differ wherever that image does not fill the screen.
        float worldSize = m_textureSize * m_pixelSize;
        float x = (mousePos.x / Mathf.Max(1, Screen.width) - 0.5f) * worldSize * m_largeZoom;
        float z = (mousePos.y / Mathf.Max(1, Screen.height) - 0.5f) * worldSize * m_largeZoom;
        return new Vector3(m_mapOffset.x + x, 0f, m_mapOffset.z + z);
    }

    public PinData GetClosestPinToCursor()
    {
        return GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), m_removeRadius * (m_largeZoom * 2f));
    }

    public void UpdateExplore(float dt, Player player)
    {
        m_exploreTimer += dt;
        if (m_exploreTimer > m_exploreInterval)
        {
            m_exploreTimer = 0f;
            Explore(player.transform.position, m_exploreRadius);
        }
    }

    public void WorldToPixel(Vector3 point, out int x, out int y)
    {
        int half = m_textureSize / 2;
        x = Mathf.RoundToInt(point.x / m_pixelSize + half);
        y = Mathf.RoundToInt(point.z / m_pixelSize + half);
    }

    public void Explore(Vector3 p, float radius)
    {
        int pixels = (int)Mathf.Ceil(radius / m_pixelSize);
        WorldToPixel(p, out int centerX, out int centerY);
        for (int y = centerY - pixels; y <= centerY + pixels; y++)
        {
            for (int x = centerX - pixels; x <= centerX + pixels; x++)
            {
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize
                    && new Vector2(x - centerX, y - centerY).magnitude <= pixels)
                {
                    Explore(x, y);
                }
            }
        }
    }

    /// <summary>
    /// Only the explored bit is set here; the game's version also marks the matching fog texture
    /// pixel.
    /// </summary>
    public bool Explore(int x, int y)
    {
        if (m_explored[y * m_textureSize + x])
        {
            return false;
        }
        m_explored[y * m_textureSize + x] = true;
        return true;
    }

    public bool IsExplored(Vector3 worldPoint)
    {
        WorldToPixel(worldPoint, out int x, out int y);
        return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize
            && (m_explored[y * m_textureSize + x] || m_exploredOthers[y * m_textureSize + x]);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData
        {
            m_type = type,
            m_name = name ?? "",
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author,
            m_icon = GetSprite(type)
        };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public Sprite GetSprite(PinType type)
    {
        if (type == PinType.Ping)
        {
            return m_pingIcon;
        }
        foreach (SpriteData sprite in m_icons)
        {
            if (sprite.m_name == type)
            {
                return sprite.m_icon;
            }
        }
        return null;
    }

    public void RemovePin(PinData pin)
    {
        if (pin == null)
        {
            return;
        }
        if (pin.m_uiElement != null)
        {
            Destroy(pin.m_uiElement.gameObject);
        }
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData pin = GetClosestPin(pos, radius);
        if (pin == null)
        {
            return false;
        }
        RemovePin(pin);
        return true;
    }

    public bool HavePinInRange(Vector3 pos, float radius)
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_save && Utils.DistanceXZ(pos, pin.m_pos) < radius)
            {
                return true;
            }
        }
        return false;
    }

    public PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData closest = null;
        float best = float.MaxValue;
        foreach (PinData pin in m_pins)
        {
            if (!pin.m_save)
            {
                continue;
            }
            if (mustBeVisible && pin.m_uiElement != null && !pin.m_uiElement.gameObject.activeInHierarchy)
            {
                continue;
            }
            float distance = Utils.DistanceXZ(pos, pin.m_pos);
            if (distance < radius && distance < best)
            {
                closest = pin;
                best = distance;
            }
        }
        return closest;
    }

    public void RemovePinUnderPointer()
    {
        PinData pin = GetClosestPinToCursor();
        if (pin != null)
        {
            RemovePin(pin);
        }
    }

    /// <summary>
    /// Both map click handlers are empty in this stub; in the game a left click on the large map
    /// toggles a pin's checked mark and a double click places a new pin.
    /// </summary>
    public void OnMapLeftClick()
    {
    }

    public void OnMapDblClick()
    {
    }

    public bool HaveSeenTutorial(string name)
    {
        return PlayerPrefs.GetInt("seen_map_tutorial_" + name, 0) == 1;
    }

    public void SetSeenTutorial(string name)
    {
        PlayerPrefs.SetInt("seen_map_tutorial_" + name, 1);
    }

    public GameObject GetHoverObject()
    {
        return null;
    }

    /// <summary>
    /// The package starts with the texture size and is not compressed, unlike the game's map data,
    /// so bytes from this stub and from the game are not interchangeable.
    /// </summary>
    public byte[] GetMapData()
    {
        var package = new ZPackage();
        package.Write(m_textureSize);
        foreach (bool explored in m_explored)
        {
            package.Write(explored);
        }
        int saved = 0;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_save)
            {
                saved++;
            }
        }
        package.Write(saved);
        foreach (PinData pin in m_pins)
        {
            if (pin.m_save)
            {
                package.Write(pin.m_name);
                package.Write(pin.m_pos);
                package.Write((int)pin.m_type);
                package.Write(pin.m_checked);
                package.Write(pin.m_author.ToString());
            }
        }
        return package.GetArray();
    }

    public void SetMapData(byte[] data)
    {
        var package = new ZPackage(data);
        int size = package.ReadInt();
        if (size != m_textureSize)
        {
            return;
        }
        Reset();
        for (int index = 0; index < m_explored.Length; index++)
        {
            m_explored[index] = package.ReadBool();
        }
        m_pins.RemoveAll(pin => pin.m_save);
        int count = package.ReadInt();
        for (int index = 0; index < count; index++)
        {
            string name = package.ReadString();
            Vector3 pos = package.ReadVector3();
            var type = (PinType)package.ReadInt();
            bool isChecked = package.ReadBool();
            PlatformUserID.TryParse(package.ReadString(), out PlatformUserID author);
            AddPin(pos, type, name, true, isChecked, 0L, author);
        }
    }

    public byte[] GetSharedMapData(byte[] oldMapData)
    {
        var package = new ZPackage();
        package.Write(m_textureSize);
        bool[] old = null;
        if (oldMapData != null)
        {
            var oldPackage = new ZPackage(oldMapData);
            if (oldPackage.ReadInt() == m_textureSize)
            {
                old = new bool[m_explored.Length];
                for (int index = 0; index < old.Length; index++)
                {
                    old[index] = oldPackage.ReadBool();
                }
            }
        }
        for (int index = 0; index < m_explored.Length; index++)
        {
            package.Write(m_explored[index] || (old != null && old[index]));
        }
        int saved = 0;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_save && pin.m_type != PinType.Death)
            {
                saved++;
            }
        }
        package.Write(saved);
        foreach (PinData pin in m_pins)
        {
            if (pin.m_save && pin.m_type != PinType.Death)
            {
                package.Write(pin.m_ownerID != 0L ? pin.m_ownerID : ZNet.GetUID());
                package.Write(pin.m_name);
                package.Write(pin.m_pos);
                package.Write((int)pin.m_type);
                package.Write(pin.m_checked);
                package.Write(pin.m_author.ToString());
            }
        }
        return package.GetArray();
    }

    public bool AddSharedMapData(byte[] dataArray)
    {
        var package = new ZPackage(dataArray);
        if (package.ReadInt() != m_textureSize)
        {
            return false;
        }
        bool changed = false;
        for (int index = 0; index < m_explored.Length; index++)
        {
            if (package.ReadBool() && !m_explored[index] && !m_exploredOthers[index])
            {
                m_exploredOthers[index] = true;
                changed = true;
            }
        }
        int count = package.ReadInt();
        for (int index = 0; index < count; index++)
        {
            long ownerID = package.ReadLong();
            string name = package.ReadString();
            Vector3 pos = package.ReadVector3();
            var type = (PinType)package.ReadInt();
            bool isChecked = package.ReadBool();
            PlatformUserID.TryParse(package.ReadString(), out PlatformUserID author);
            if (!HavePinInRange(pos, 1f))
            {
                AddPin(pos, type, name, true, isChecked, ownerID, author);
                changed = true;
            }
        }
        return changed;
    }
}
