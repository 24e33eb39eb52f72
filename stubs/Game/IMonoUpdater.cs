// The game's plain stand-in: IMonoUpdater (components the game updates from its own lists).
public partial interface IMonoUpdater
{
}
