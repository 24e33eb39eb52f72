// The game's plain stand-in: Vector2i, a pair of ints (inventory grid positions, zone coordinates).
using System;

[Serializable]
public partial struct Vector2i : IEquatable<Vector2i>
{
    public static Vector2i zero = new Vector2i(0, 0);

    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public int Magnitude()
    {
        return Math.Abs(x) + Math.Abs(y);
    }

    public static int Distance(Vector2i a, Vector2i b)
    {
        return (a - b).Magnitude();
    }

    public static Vector2i operator +(Vector2i a, Vector2i b) => new Vector2i(a.x + b.x, a.y + b.y);
    public static Vector2i operator -(Vector2i a, Vector2i b) => new Vector2i(a.x - b.x, a.y - b.y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);

    public bool Equals(Vector2i other) => this == other;

    public override bool Equals(object other) => other is Vector2i v && this == v;

    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);

    public override string ToString() => "(" + x + ", " + y + ")";
}
