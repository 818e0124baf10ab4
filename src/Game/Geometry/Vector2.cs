/*
 * Immutable 2D float vector with arithmetic, length, distance and interpolation; every operation
 * returns a new value.
 */
namespace MissileCommand.Game.Geometry;

/// <summary>Tiny immutable value-type 2D vector.</summary>
public readonly struct Vector2
{
    public Vector2(float x, float y) { X = x; Y = y; }
    public float X { get; }
    public float Y { get; }

    public static Vector2 Zero => new(0f, 0f);

    public float Length => MathF.Sqrt(X * X + Y * Y);
    public float LengthSquared => X * X + Y * Y;

    public Vector2 Normalized()
    {
        var len = Length;
        // Lengths under 1e-4 return Zero, which avoids dividing by zero or by a tiny length.
        if (len < 1e-4f) return Zero;
        return new Vector2(X / len, Y / len);
    }

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
    public static Vector2 operator *(float s, Vector2 v) => v * s;

    public static float Distance(Vector2 a, Vector2 b) => (a - b).Length;

    /// <summary>
    /// t is not clamped. From (0,0) to (10,4), 0.5 gives (5,2) and 2 extrapolates to (20,8).
    /// </summary>
    public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
}
