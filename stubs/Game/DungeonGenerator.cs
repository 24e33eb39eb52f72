// The game's plain stand-in: DungeonGenerator.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class DungeonGenerator : MonoBehaviour
{
    public Algorithm m_algorithm;

    public enum Algorithm
    {
        Dungeon,
        CampGrid,
        CampRadial
    }

    [NonSerialized]
    public int m_maxRooms;
    public int m_minRooms;
    public Room.Theme m_themes = Room.Theme.Crypt;

    [NonSerialized]
    public List<Room> m_placedRooms = new List<Room>();

    public void Generate(ZoneSystem.SpawnMode mode)
    {
        Generate(0, mode);
    }

    /// <summary>
    /// Only empties m_placedRooms, while the game's Generate places the rooms.
    /// </summary>
    public void Generate(int seed, ZoneSystem.SpawnMode mode)
    {
        m_placedRooms.Clear();
    }
}
