// The game's plain stand-in: Vector2s, a pair of shorts (zone coordinates).
using System;

[Serializable]
public partial struct Vector2s : IEquatable<Vector2s>
{
    public static Vector2s zero = new Vector2s(0, 0);

    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public Vector2s(short x, short y)
    {
        this.x = x;
        this.y = y;
    }

    public int Magnitude()
    {
        return Math.Abs(x) + Math.Abs(y);
    }

    public static int Distance(Vector2s a, Vector2s b)
    {
        return (a - b).Magnitude();
    }

    public static Vector2s operator +(Vector2s a, Vector2s b) => new Vector2s(a.x + b.x, a.y + b.y);
    public static Vector2s operator -(Vector2s a, Vector2s b) => new Vector2s(a.x - b.x, a.y - b.y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);

    public bool Equals(Vector2s other) => this == other;

    public override bool Equals(object other) => other is Vector2s v && this == v;

    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);

    public override string ToString() => "(" + x + ", " + y + ")";
}
