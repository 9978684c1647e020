// Stand-in for the game's Vector2s (a zone coordinate of two shorts), usable as a dictionary key.
using System;

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public override string ToString() => "(" + x + ", " + y + ")";
}
