// The game's plain stand-in: BiomeEnvSetup, the weathers one biome can have.
using System;
using System.Collections.Generic;

[Serializable]
public partial class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
    public string m_musicMorning = "morning";
    public string m_musicEvening = "evening";
    public string m_musicDay = "";
    public string m_musicNight = "";
}
