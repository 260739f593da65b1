namespace SpellStone.Sim.Core;

/// <summary>
/// Seeded random numbers (xorshift64*), so a battle replays the same from the same seed on every machine.
/// </summary>
public sealed class Rng
{
    private ulong state;

    public Rng(ulong seed)
    {
        // Xorshift sticks at zero forever, so a zero seed takes a fixed odd constant instead.
        state = seed != 0 ? seed : 0x9E3779B97F4A7C15UL;
    }

    private ulong NextU64()
    {
        state ^= state >> 12;
        state ^= state << 25;
        state ^= state >> 27;
        return state * 0x2545F4914F6CDD1DUL;
    }

    /// <summary>Uniform in [0, 1), from the top 24 bits so every value is exact as a float.</summary>
    public float NextFloat() => (NextU64() >> 40) * (1f / (1 << 24));

    /// <summary>Uniform in [0, n); n of 1 or less gives 0.</summary>
    public int Next(int n) => n <= 1 ? 0 : (int)(NextU64() % (ulong)n);

    /// <summary>True with probability p; p of 0 never and p of 1 always.</summary>
    public bool Chance(float p) => NextFloat() < p;

    /// <summary>A uniform point inside a disc of the radius around zero (square root keeps the centre from crowding).</summary>
    public Vec2 InCircle(float radius)
    {
        float angle = NextFloat() * MathF.Tau;
        float r = radius * MathF.Sqrt(NextFloat());
        return new Vec2(MathF.Cos(angle) * r, MathF.Sin(angle) * r);
    }
}
