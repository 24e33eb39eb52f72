// The game's plain stand-in: IProjectile (what an attack launches: projectiles, area effects, spawn abilities).
using UnityEngine;

public partial interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);

    string GetTooltipString(int itemQuality);
}
