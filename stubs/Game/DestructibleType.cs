// The game's plain stand-in: DestructibleType.
using System;

[Flags]
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4
}
