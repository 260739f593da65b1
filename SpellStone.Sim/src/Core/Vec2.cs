namespace SpellStone.Sim.Core;

/// <summary>
/// A point or offset in design pixels. The sim keeps its own vector so it runs without the engine.
/// </summary>
public readonly struct Vec2(float x, float y)
{
    public readonly float X = x;
    public readonly float Y = y;

    public static readonly Vec2 Zero = default;

    public float LengthSquared => X * X + Y * Y;
    public float Length => MathF.Sqrt(LengthSquared);

    /// <summary>Unit length in the same direction; the zero vector stays zero instead of turning into NaN.</summary>
    public Vec2 Normalized()
    {
        float len = Length;
        return len > 0f ? new Vec2(X / len, Y / len) : Zero;
    }

    public static float Distance(Vec2 a, Vec2 b) => (a - b).Length;
    public static float DistanceSquared(Vec2 a, Vec2 b) => (a - b).LengthSquared;
    public static Vec2 Lerp(Vec2 a, Vec2 b, float t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>Steps toward a target by at most maxStep, landing on it rather than passing it.</summary>
    public static Vec2 MoveTowards(Vec2 from, Vec2 to, float maxStep)
    {
        var d = to - from;
        float len = d.Length;
        return len <= maxStep || len <= 0f ? to : from + d * (maxStep / len);
    }

    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator *(Vec2 a, float k) => new(a.X * k, a.Y * k);

    public override string ToString() => $"({X:0.##}, {Y:0.##})";
}
