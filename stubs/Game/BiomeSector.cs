// The game's plain stand-in: BiomeSector, the biome (and the part of the world) the weather is picked for.
public partial class BiomeSector
{
    public Heightmap.Biome m_biome;
    public int m_sector;

    public BiomeSector(Heightmap.Biome biome, int sector = 0)
    {
        m_biome = biome;
        m_sector = sector;
    }

    public Heightmap.Biome Biome => m_biome;

    public override bool Equals(object other) => other is BiomeSector sector && sector.m_biome == m_biome && sector.m_sector == m_sector;

    public override int GetHashCode() => ((int)m_biome * 397) ^ m_sector;

    public override string ToString() => m_biome.ToString();
}
