using System.Text.Json;

namespace SpellStone.Sim.Data;

/// <summary>
/// One map's challenge tuning from missions.json: the tower each challenge bans, and how much
/// harder and richer each challenge runs. Heroic and Onslaught multiply how many enemies each
/// spawn sends; the Hp tables multiply enemy health and the Gold tables add start gold on each
/// difficulty; Bounty multiplies the gold kills pay.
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

    /// <summary>The mission's tab label; lower-cased it names the mission's icon.</summary>
    public static string Name(Mission mission) => mission.ToString();

    /// <summary>The map to complete before this map's challenges open: maps 1-3 wait for map 4.</summary>
    public static int UnlockAfterLevel(int levelIndex) => Math.Max(4, levelIndex);

    /// <summary>
    /// The level a battle of this mission runs: a copy, so the catalog's level stays as the data
    /// gave it. Campaign and Heroic runs carry no assault stages; an Onslaught run is its assault,
    /// one wave in which each stage's enemies join from that stage's start.
    /// </summary>
    public static LevelDef Build(LevelDef level, Mission mission, DataCatalog catalog)
    {
        var json = SimJsonContext.Default.LevelDef;
        // A round trip through the level's own JSON copies every nested list and table too.
        var run = JsonSerializer.Deserialize(JsonSerializer.Serialize(level, json), json)!;
        var stages = run.AssaultStages;
        run.AssaultStages = [];
        if (mission == Mission.Campaign || !level.HasChallenges()) return run;

        var tune = catalog.MissionTuning.GetValueOrDefault(level.Index) ?? new MissionTuneDef();
        bool heroic = mission == Mission.Heroic;
        if (tune.DisabledTower(mission) is { } banned) run.Towers.Remove(banned);
        run.BountyMul *= tune.Bounty;
        foreach (var difficulty in catalog.Difficulties.Select(d => d.Id))
        {
            if (!run.Tuning.TryGetValue(difficulty, out var t)) run.Tuning[difficulty] = t = new LevelTuneDef();
            t.HpMul *= (heroic ? tune.HeroicHp : tune.OnslaughtHp).GetValueOrDefault(difficulty, 1f);
            t.Gold += (heroic ? tune.HeroicGold : tune.OnslaughtGold).GetValueOrDefault(difficulty);
        }
        if (!heroic)
        {
            run.AssaultStages = stages;
            run.Waves = [new WaveDef { Spawns = [.. stages.SelectMany(stage => stage.Enemies.Select(id => StageSpawn(run, catalog, stage, id)))] }];
        }
        float more = heroic ? tune.Heroic : tune.Onslaught;
        foreach (var spawn in run.Waves.SelectMany(w => w.Spawns))
            spawn.Count = Math.Max(1, (int)MathF.Round(spawn.Count * more));
        return run;
    }

    /// <summary>
    /// A stage's enemy joins the way the campaign first sends it (path, count, spacing), from the
    /// stage's start; one the campaign never sends comes alone on the first path it can walk.
    /// </summary>
    private static SpawnDef StageSpawn(LevelDef run, DataCatalog catalog, AssaultStageDef stage, string enemy)
    {
        var first = run.Waves.SelectMany(w => w.Spawns).FirstOrDefault(s => s.Enemy == enemy);
        bool flying = catalog.Enemies.TryGetValue(enemy, out var def) && def.Flying;
        return new SpawnDef
        {
            Enemy = enemy,
            Path = first?.Path ?? run.Paths.FirstOrDefault(p => p.Flying == flying)?.Id ?? run.Paths[0].Id,
            Count = first?.Count ?? 1,
            Interval = first?.Interval ?? 1f,
            OnlyOn = first?.OnlyOn,
            Delay = stage.Start,
        };
    }
}
