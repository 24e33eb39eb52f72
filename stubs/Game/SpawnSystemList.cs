// The game's plain stand-in: SpawnSystemList.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
