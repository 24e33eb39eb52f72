// The game's plain stand-in: IDestructible (what a hit can damage: characters, pieces, trees, rocks ...).
public partial interface IDestructible
{
    DestructibleType GetDestructibleType();

    void Damage(HitData hit);
}
