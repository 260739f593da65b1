namespace SpellStone.Sim.Battle;

public enum BotStrategy
{
    /// <summary>A simple, fixed way of building and spending.</summary>
    Naive,

    /// <summary>Weighs towers, upgrades and the hero against the situation.</summary>
    Sensible
}

public sealed class BotOptions
{
    /// <summary>Seconds between decisions.</summary>
    public float DecisionSeconds { get; init; } = 0.5f;
    public bool Meteor { get; init; } = true;
    public bool Reinforcements { get; init; } = true;
    public bool HeroSpecial { get; init; } = true;
    public bool MoveHero { get; init; } = true;
    public bool ThawTowers { get; init; } = true;
    /// <summary>Start the next wave once it is clear, rather than wait it out.</summary>
    public bool EarlyWhenClear { get; init; }
    /// <summary>Buy toward <see cref="TowerRotation"/>, then the cheapest upgrades
    /// with whatever is left over.</summary>
    public bool RushUpgrades { get; init; }
    /// <summary>Towers to own before <see cref="RushUpgrades"/> upgrades anything.</summary>
    public string[]? TowerRotation { get; init; }
}
