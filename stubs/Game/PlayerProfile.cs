// The game's plain stand-in: PlayerProfile.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PlayerProfile
{
    // Whether profiles skip the cheat checks (never set here).
    public static bool s_bypassCheatChecks { get; set; }

    // Fields the plug-in reaches by name.
    public byte[] m_playerData = new byte[0];
    public FileHelpers.FileSource m_fileSource;
    public PlayerProfile.PlayerStats[] m_playerStats = new PlayerProfile.PlayerStats[] { new PlayerProfile.PlayerStats() };

    public enum Stats
    {
        ScourgesDefeated
    }

    public static readonly Dictionary<string, PlayerProfile> s_saved = new Dictionary<string, PlayerProfile>();

    public string m_filename = "";
    public string m_playerName = "";
    public long m_playerID;
    public Vector3 m_homePoint;
    public Vector3? m_customSpawnPoint;
    public byte[] m_mapData;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = filename ?? "";
        m_playerName = filename ?? "";
        m_fileSource = fileSource;
        m_playerID = Math.Abs((m_filename + "#profile").GetStableHashCode()) + 1L;
    }

    public string GetName()
    {
        return m_playerName;
    }

    public void SetName(string name)
    {
        m_playerName = name ?? "";
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetFilename()
    {
        return m_filename;
    }

    public string GetPath()
    {
        return "characters/" + m_filename + ".fch";
    }

    public static bool HaveProfile(string name)
    {
        return s_saved.ContainsKey(name);
    }

    public Vector3 GetHomePoint()
    {
        return m_homePoint;
    }

    public bool HaveCustomSpawnPoint()
    {
        return m_customSpawnPoint.HasValue;
    }

    public Vector3 GetCustomSpawnPoint()
    {
        return m_customSpawnPoint ?? Vector3.zero;
    }

    public byte[] GetMapData()
    {
        return m_mapData;
    }

    public void SetMapData(byte[] data)
    {
        m_mapData = data;
    }

    public void IncrementStatPickable(string name)
    {
        m_playerStats[0].m_pickableStats.TryGetValue(name, out float value);
        m_playerStats[0].m_pickableStats[name] = value + 1f;
    }

    // The player's own state (inventory, skills, known things) kept as bytes, as a save would.
    public void SavePlayerData(Player player)
    {
        if (player == null)
        {
            return;
        }

        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (player == null)
        {
            return;
        }

        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null && m_playerData.Length > 0)
        {
            player.Load(new ZPackage(m_playerData));
        }
    }

    /// <summary>
    /// Keeps the profile only in the static s_saved table in memory, keyed by filename, and always
    /// returns true; the game's PlayerProfile writes the character file to disk instead.
    /// </summary>
    public bool Save()
    {
        s_saved[m_filename] = this;
        return true;
    }

    public bool Load()
    {
        // Reads back only the name, ID, player data and stats from that in-memory table, leaving
        // home point, spawn point and map data untouched, whereas the game's Load reads the whole
        // saved character.
        if (s_saved.TryGetValue(m_filename, out PlayerProfile saved))
        {
            m_playerName = saved.m_playerName;
            m_playerID = saved.m_playerID;
            m_playerData = saved.m_playerData;
            m_playerStats = saved.m_playerStats;
            return true;
        }

        return false;
    }

    public partial class PlayerStats
    {
        public Dictionary<string, float>[] m_enemyStats = new Dictionary<string, float>[0];
        public Dictionary<string, float> m_foodEatenStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownCommands = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownWorldKeys = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();
        public Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_piecesPlacedStats = new Dictionary<string, float>();
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    }
}
