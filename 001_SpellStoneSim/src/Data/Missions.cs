namespace SpellStone.Sim.Data;

/// <summary>
/// One map's challenge tuning from missions.json: the tower each challenge bans, and how much
/// harder and richer each challenge runs.
/// </summary>
public sealed class MissionTuneDef
{
    public string? HeroicDisabledTower { get; set; }
    public string? OnslaughtDisabledTower { get; set; }
    public float Heroic { get; set; } = 1f;
    public float Onslaught { get; set; } = 1f;
    public Dictionary<Difficulty, float> HeroicHp { get; set; } = new();
    public Dictionary<Difficulty, float> OnslaughtHp { get; set; } = new();
    public Dictionary<Difficulty, int> HeroicGold { get; set; } = new();
    public Dictionary<Difficulty, int> OnslaughtGold { get; set; } = new();
    public float Bounty { get; set; } = 1f;

    /// <summary>The tower the mission bans on this map; the campaign bans none.</summary>
    public string? DisabledTower(Mission mission) => mission switch
    {
        Mission.Heroic => HeroicDisabledTower,
        Mission.Onslaught => OnslaughtDisabledTower,
        _ => null,
    };
}

/// <summary>The challenge missions (Heroic, Onslaught) that a map may offer beside its campaign run.</summary>
public static class Missions
{
    /// <summary>A map offers challenges when it carries an assault for the Onslaught.</summary>
    public static bool HasChallenges(this LevelDef level) => level.AssaultStages.Count > 0;
}
