namespace SpellStone.Sim.Battle;

/// <summary>The outcome of a battle.</summary>
public sealed class BattleResult
{
    public bool Won { get; init; }
    public int LivesLeft { get; init; }
    /// <summary>
    /// Stars and lives left are stored as the simulation reports them and are not derived from one
    /// another here.
    /// </summary>
    public int Stars { get; init; }
    public int Kills { get; init; }
    public int WavesCleared { get; init; }
    public float Seconds { get; init; }
    public Dictionary<string, int> ConsumablesUsed { get; init; } = new();

    /// <summary>
    /// How the run played out: enemies that appeared, kills per enemy, lives lost
    /// per enemy, towers built, and the run's totals.
    /// </summary>
    public HashSet<string> EnemiesSeen { get; init; } = new();
    /// <summary>
    /// Keyed by enemy id; enemies with no kills may be absent rather than present with zero.
    /// </summary>
    public Dictionary<string, int> KillsByEnemy { get; init; } = new();
    public Dictionary<string, int> LivesLostTo { get; init; } = new();
    public Dictionary<string, int> TowersBuilt { get; init; } = new();
    public int Upgrades { get; init; }
    public int PowerupsCast { get; init; }
    public int HeroSpecials { get; init; }
    public int GoldEarned { get; init; }
    public int LivesLost { get; init; }
}
