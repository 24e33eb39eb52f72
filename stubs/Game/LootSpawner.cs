// The game's plain stand-in: LootSpawner, which drops items from its table and holds back while a monster is near.
using System.Collections.Generic;
using UnityEngine;

public partial class LootSpawner : MonoBehaviour
{
    public DropTable m_items = new DropTable();

    /// <summary>Whether a living character of a monster faction stands within range of the point.</summary>
    public static bool IsMonsterInRange(Vector3 center, float range)
    {
        var near = new List<Character>();
        Character.GetCharactersInRange(center, range, near);
        foreach (Character character in near)
        {
            if (character != null && !character.IsPlayer() && !character.IsTamed() && character.GetFaction() != Character.Faction.Players)
            {
                return true;
            }
        }
        return false;
    }
}
