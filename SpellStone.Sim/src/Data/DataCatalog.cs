/*
 * Builds an in-memory catalog of game definitions from JSON text supplied by a caller's read
 * function, indexes and orders it, and rejects inconsistent data before anyone can use it. Load
 * reads numbered level files until the first gap, then parses each fixed data file through the
 * source-generated type info in SimJsonContext. It passes the results to the constructor, which
 * runs Validate, and afterwards attaches the optional mission tuning and checks it separately. The
 * remaining classes are plain data shapes filled by the deserializer, plus two small helpers for
 * reading their arrays and resistance maps.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using SpellStone.Sim.Core;

namespace SpellStone.Sim.Data;

/// <summary>
/// All tunable game data, parsed from SpellStone.Game/data/*.json (res://data in the game). Cross references are validated by Validate().
/// </summary>
public sealed class DataCatalog
{
    /// <summary>
    /// Load tries level_01 up to level_99 and stops at the first missing number, so with level_03
    /// absent, level_04 and later files are never read.
    /// </summary>
    public const int LevelFileProbeLimit = 99;
    /// <summary>Ranks in every upgrade line.</summary>
    public int MaxRank => Rules.UpgradeRanks;

    /// <summary>
    /// Built with ToDictionary, so two enemies sharing an Id make construction throw
    /// ArgumentException; the same holds for towers, heroes and powerups.
    /// </summary>
    public IReadOnlyDictionary<string, EnemyDef> Enemies { get; }
    public IReadOnlyDictionary<string, TowerDef> Towers { get; }
    /// <summary>
    /// TowerList is the list object passed in, so it keeps file order, while Towers serves lookups
    /// by id.
    /// </summary>
    public IReadOnlyList<TowerDef> TowerList { get; }
    public IReadOnlyDictionary<string, HeroDef> Heroes { get; }
    public IReadOnlyList<HeroDef> HeroList { get; }
    public IReadOnlyDictionary<string, PowerupDef> Powerups { get; }
    public IReadOnlyList<ConsumableDef> Consumables { get; }
    public IReadOnlyList<UpgradeLineDef> UpgradeLines { get; }
    public IReadOnlyList<DifficultyDef> Difficulties { get; }
    public IReadOnlyList<LevelDef> Levels { get; }
    public WorldMapDef WorldMap { get; }
    /// <summary>
    /// Keeps the enemies in file order, alongside the Enemies lookup.
    /// </summary>
    public IReadOnlyList<EnemyDef> EnemyList { get; }
    /// <summary>Challenge restrictions keyed by 1-based map index.</summary>
    public IReadOnlyDictionary<int, MissionTuneDef> MissionTuning { get; set; } = new Dictionary<int, MissionTuneDef>();

    /// <summary>
    /// Every property is assigned before Validate runs, because Validate reads Levels, Enemies,
    /// Towers, Powerups, HeroList and UpgradeLines.
    /// </summary>
    public DataCatalog(List<EnemyDef> enemies, List<TowerDef> towers, List<HeroDef> heroes, List<PowerupDef> powerups,
        List<ConsumableDef> consumables, List<UpgradeLineDef> upgrades, List<DifficultyDef> difficulties,
        List<LevelDef> levels, WorldMapDef worldMap)
    {
        EnemyList = enemies;
        Enemies = enemies.ToDictionary(x => x.Id);
        TowerList = towers; Towers = towers.ToDictionary(x => x.Id);
        HeroList = heroes; Heroes = heroes.ToDictionary(x => x.Id);
        Powerups = powerups.ToDictionary(x => x.Id);
        // Sorted by price, highest first; OrderByDescending is stable, so consumables with equal
        // prices keep their file order.
        Consumables = consumables.OrderByDescending(x => x.Price).ToList();
        UpgradeLines = upgrades.OrderBy(x => x.Id).ToList();
        Difficulties = difficulties.OrderBy(x => x.Id).ToList();
        // Sorted by Index so that Level(n) can use position: Level(1) returns Levels[0], the level
        // with the smallest Index.
        Levels = levels.OrderBy(x => x.Index).ToList();
        WorldMap = worldMap;
        Validate();
    }

    /// <summary>
    /// Returns null for anything outside 1..Count, such as 0 or Count + 1, instead of throwing.
    /// </summary>
    public LevelDef? Level(int index) => index >= 1 && index <= Levels.Count ? Levels[index - 1] : null;
    /// <summary>
    /// First throws InvalidOperationException when no entry has the id; the same applies to
    /// Consumable and UpgradeLine.
    /// </summary>
    public DifficultyDef Difficulty(Difficulty id) => Difficulties.First(x => x.Id == id);
    public ConsumableDef Consumable(string id) => Consumables.First(x => x.Id == id);
    public UpgradeLineDef UpgradeLine(UpgradeLine id) => UpgradeLines.First(x => x.Id == id);

    // ---- loading ----
    // Data comes through a read function, so any source (a directory or otherwise) drives the same loader.

    public static DataCatalog Load(Func<string, string?> readFile)
    {
        var json = SimJsonContext.Default;
        // A null result from readFile means the file is absent, and for the fixed data files that
        // is fatal.
        string Required(string path) => readFile(path) ?? throw new FileNotFoundException("Missing data file: " + path);
        // Parse rejects a file whose JSON is the literal null, which deserializes to null instead
        // of throwing.
        T Parse<T>(string path, JsonTypeInfo<T> info) => JsonSerializer.Deserialize(Required(path), info)
            ?? throw new InvalidDataException("Empty data file: " + path);
        // Level files are optional one by one, but they must be numbered without gaps to be
        // loaded.
        var levels = new List<LevelDef>();
        for (var n = 1; n <= LevelFileProbeLimit; n++)
        {
            // The 00 format pads to two digits: n = 7 reads levels/level_07.json, n = 12 reads
            // levels/level_12.json.
            var text = readFile($"levels/level_{n:00}.json");
            if (text is null) break;
            // A level file containing the JSON literal null throws here rather than adding a null
            // entry.
            levels.Add(JsonSerializer.Deserialize(text, json.LevelDef) ?? throw new InvalidDataException($"Empty level file {n}"));
        }
        // Arguments are evaluated left to right, so the first missing or null file throws before
        // the constructor or Validate runs.
        var catalog = new DataCatalog(
            Parse("enemies.json", json.ListEnemyDef),
            Parse("towers.json", json.ListTowerDef),
            Parse("heroes.json", json.ListHeroDef),
            Parse("powerups.json", json.ListPowerupDef),
            Parse("consumables.json", json.ListConsumableDef),
            Parse("upgrades.json", json.ListUpgradeLineDef),
            Parse("difficulty.json", json.ListDifficultyDef),
            levels,
            Parse("worldmap.json", json.WorldMapDef));
        // missions.json is optional; when it is absent, MissionTuning stays the empty dictionary
        // set by the initializer.
        var missions = readFile("missions.json");
        // JSON object keys are strings, so each one goes through int.Parse; a non-numeric key
        // throws FormatException, and a literal null file gives an empty map.
        if (missions is not null)
            catalog.MissionTuning = (JsonSerializer.Deserialize(missions, json.DictionaryStringMissionTuneDef)
                                     ?? new Dictionary<string, MissionTuneDef>())
                .ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value);
        // Runs even without missions.json; on an empty map it checks nothing.
        catalog.ValidateMissionTuning();
        return catalog;
    }

    /// <summary>
    /// Relative names such as levels/level_01.json are joined onto dataDir; a missing file returns
    /// null, which Load reads as the end of the levels or a missing required file.
    /// </summary>
    public static DataCatalog LoadFromDirectory(string dataDir) => Load(rel =>
    {
        var path = Path.Combine(dataDir, rel);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    });

    /// <summary>Finds SpellStone.Game/data by walking upward from a starting directory (repo root layout).</summary>
    public static string FindDataDirectory(string startDir)
    {
        // Climbs through each parent until the root, whose Parent is null, and takes the nearest
        // SpellStone.Game/data directory.
        for (var d = new DirectoryInfo(startDir); d != null; d = d.Parent)
        {
            // The candidate is checked at the start directory itself first, then at each ancestor,
            // so the nearest match wins.
            var candidate = Path.Combine(d.FullName, "SpellStone.Game", "data");
            if (Directory.Exists(candidate)) return candidate;
        }
        // Reached only after the filesystem root has been checked without a match.
        throw new DirectoryNotFoundException("Could not find SpellStone.Game/data above " + startDir);
    }

    /// <summary>
    /// Unlike Validate, this throws on the first bad entry instead of collecting every error.
    /// </summary>
    private void ValidateMissionTuning()
    {
        // A tower ban must name a tower the map offers on a map with challenges, and the map must offer at least two towers.
        foreach (var (map, tune) in MissionTuning)
            foreach (var mission in new[] { Mission.Heroic, Mission.Onslaught })
                if (tune.DisabledTower(mission) is { } banned)
                {
                    // Map keys are 1-based and resolved through Level, so a key of 0 or past the
                    // level count yields null and fails the check.
                    var level = Level(map);
                    // Four conditions each reject the ban: the map must exist,
                    // Missions.HasChallenges must accept it, its tower list must contain the
                    // banned id, and it must offer at least two towers.
                    if (level is null || !Missions.HasChallenges(level) || !level.Towers.Contains(banned) || level.Towers.Count < 2)
                        throw new InvalidDataException($"Invalid {mission} tower restriction on map {map}: {banned}");
                }
    }

    /// <summary>
    /// Gathers every problem into one list and throws a single InvalidDataException that puts each
    /// error on its own indented line.
    /// </summary>
    private void Validate()
    {
        var errors = new List<string>();
        foreach (var level in Levels)
        {
            // Each spawn-spacing entry must name a known enemy and hold a finite value above zero;
            // float.IsFinite rejects NaN and both infinities.
            foreach (var (diff, tune) in level.Tuning)
                foreach (var (enemy, spacing) in tune.SpawnSpacing)
                    if (!Enemies.ContainsKey(enemy) || !float.IsFinite(spacing) || spacing <= 0)
                        errors.Add($"{level.Id}: invalid spawn spacing '{enemy}' = {spacing}");
            var pathIds = level.Paths.Select(p => p.Id).ToHashSet();
            foreach (var t in level.Towers) if (!Towers.ContainsKey(t)) errors.Add($"{level.Id}: unknown tower '{t}'");
            foreach (var p in level.Powerups) if (!Powerups.ContainsKey(p)) errors.Add($"{level.Id}: unknown powerup '{p}'");
            // A path with fewer than two points is reported.
            foreach (var p in level.Paths) if (p.Points.Count < 2) errors.Add($"{level.Id}: path '{p.Id}' needs 2+ points");
            for (var wi = 0; wi < level.Waves.Count; wi++)
                foreach (var s in level.Waves[wi].Spawns)
                {
                    // An unknown enemy skips the path check, because there is no Flying flag to
                    // compare against.
                    if (!Enemies.TryGetValue(s.Enemy, out var ed)) { errors.Add($"{level.Id} wave {wi + 1}: unknown enemy '{s.Enemy}'"); continue; }
                    // Paths are matched by id with FirstOrDefault, so if two paths share an id,
                    // only the first one is checked.
                    var path = level.Paths.FirstOrDefault(p => p.Id == s.Path);
                    // A known path must match the enemy's kind: a flying enemy on a ground path,
                    // or a ground enemy on a flying path, is an error.
                    if (path is null) errors.Add($"{level.Id} wave {wi + 1}: unknown path '{s.Path}'");
                    else if (path.Flying != ed.Flying)
                        errors.Add($"{level.Id} wave {wi + 1}: {(ed.Flying ? "flying" : "ground")} enemy '{s.Enemy}' on {(path.Flying ? "flying" : "ground")} path '{s.Path}'");
                }
            // Build spots must keep a minimum centre-to-centre distance of 200 world units.
            for (var a = 0; a < level.BuildSpots.Count; a++)
                for (var b = a + 1; b < level.BuildSpots.Count; b++)
                {
                    // Every unordered pair is compared once, since b starts at a + 1.
                    var (s1, s2) = (level.BuildSpots[a], level.BuildSpots[b]);
                    // Plain Euclidean distance; spots at (0,0) and (120,160) are exactly 200
                    // apart.
                    var d = MathF.Sqrt((s1.X - s2.X) * (s1.X - s2.X) + (s1.Y - s2.Y) * (s1.Y - s2.Y));
                    if (d < Rules.MinBuildSpotSpacing) errors.Add($"{level.Id}: build spots {a} and {b} are {d:0} wu apart (min {Rules.MinBuildSpotSpacing})");
                }
            foreach (var s in level.BuildSpots)
                // Every build spot must lie inside the gameplay rectangle.
                if (!Rules.GameplayRectContains(s.X, s.Y))
                    errors.Add($"{level.Id}: build spot ({s.X},{s.Y}) outside the gameplay rect");
        }
        // An AfterLevel of 0 or less skips the check; with 10 levels loaded, AfterLevel 12 is
        // reported.
        foreach (var h in HeroList)
            if (h.Unlock.AfterLevel > 0 && h.Unlock.AfterLevel > Levels.Count) errors.Add($"hero {h.Id}: unlock level {h.Unlock.AfterLevel} does not exist");
        // Costs and Ranks must each have exactly MaxRank entries; a line with one too many or too
        // few fails.
        foreach (var u in UpgradeLines) if (u.Costs.Count != MaxRank || u.Ranks.Count != MaxRank) errors.Add($"upgrade line {u.Id}: needs {MaxRank} costs and ranks");
        if (errors.Count > 0) throw new InvalidDataException("Invalid game data:\n  " + string.Join("\n  ", errors));
    }
}

public static class DamageTypes
{
    public const int Count = 7;
    /// <summary>
    /// Filled once, when the class is first used, with the values of the DamageType enum.
    /// </summary>
    public static readonly DamageType[] All = Enum.GetValues<DamageType>();
}

// ---- enemies ----

public sealed class EnemyDef
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    public string Description { get; set; } = "";
    public string Tip { get; set; } = "";
    public float Hp { get; set; }
    /// <summary>
    /// A damage type missing from this map reads as 0 through DefExtensions.Get.
    /// </summary>
    public Dictionary<DamageType, float> Resist { get; set; } = new();
    public float Speed { get; set; }
    public int Bounty { get; set; }
    /// <summary>
    /// Defaults to 1 when the JSON omits it.
    /// </summary>
    public int LivesCost { get; set; } = 1;
    public bool Flying { get; set; }
    public bool Unblockable { get; set; }
    public float AttackInterval { get; set; } = 1f;
    public float Damage { get; set; }
    public float StompInterval { get; set; }
    public float StompRadius { get; set; }
    public float StompDamage { get; set; }
    public float StompStun { get; set; }
    public float StompBreakthrough { get; set; }
    public bool Boss { get; set; }
    public float Size { get; set; } = 1f;
    public float Regen { get; set; }
    public float HealRadius { get; set; }
    public float HealAmount { get; set; }
    public float HealInterval { get; set; }
    public string? SplitInto { get; set; }
    public int SplitCount { get; set; }
    public List<string> PhaseSummons { get; set; } = new();
    public string? SummonId { get; set; }
    public int SummonCount { get; set; }
    public float SummonInterval { get; set; }
    public float HexInterval { get; set; }
    public float HexRadius { get; set; }
    public bool AlternateVaporize { get; set; }
    public float ChillRadius { get; set; }
    public float ChillDuration { get; set; }
    public int ChillTaps { get; set; }
    public float FreezeDuration { get; set; }
    public bool Villain { get; set; }
    public string? Wings { get; set; }
    public string Color { get; set; } = "#888888";
}

// ---- towers ----

public sealed class TowerTierDef
{
    /// <summary>
    /// TiersOf drops this tier and every later one on levels whose Index is below this value.
    /// </summary>
    public int FromMap { get; set; }
    public int Cost { get; set; }
    public float Range { get; set; }
    public float Damage { get; set; }
    public float Interval { get; set; } = 1f;
    public float ProjectileSpeed { get; set; } = 900f;
    public float Splash { get; set; }
    public float SlowFactor { get; set; }
    public float SlowDuration { get; set; }
    public float BurnDps { get; set; }
    public float BurnDuration { get; set; }
    public int Chains { get; set; }
    public float ChainRange { get; set; }
    public int SoldierCount { get; set; } = 3;
    public float SoldierInterval { get; set; } = 1f;
    public float SoldierSpeed { get; set; } = 160f;
    public float Respawn { get; set; } = 10f;
    public float SoldierHp { get; set; }
    public float SoldierDamage { get; set; }
    public float SoldierArmor { get; set; }
    public float SoldierRangedDamage { get; set; }
    public float SoldierRangedInterval { get; set; } = 1.2f;
    public float SoldierRangedRange { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>
/// Tiers is read by position: TiersOf treats Tiers[t - 1] as tier t.
/// </summary>
public sealed class TowerDef
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    public TowerCategory Category { get; set; }
    public DamageType DamageType { get; set; }
    public bool TargetsAir { get; set; }
    public List<TowerTierDef> Tiers { get; set; } = new();
    public string Color { get; set; } = "#888888";
    public string Description { get; set; } = "";
}

// ---- heroes ----

public sealed class HeroSpecialDef
{
    public required string Name { get; set; }
    public string Description { get; set; } = "";
    public HeroSpecialKind Kind { get; set; }
    public float Cooldown { get; set; }
    public float Radius { get; set; }
    public float Damage { get; set; }
    public float Duration { get; set; }
    public float DamageReduction { get; set; }
    public float Heal { get; set; }
    public int Count { get; set; }
    public float SummonHp { get; set; }
    public float SummonArmor { get; set; }
}

public sealed class HeroUnlockDef
{
    /// <summary>
    /// Validate checks this against the number of loaded levels; values of 0 or less pass without a
    /// check.
    /// </summary>
    public int AfterLevel { get; set; }
    public int TotalStars { get; set; }
}

public sealed class HeroDef
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Ranged { get; set; }
    public bool HitsAir { get; set; }
    public DamageType DamageType { get; set; }
    public float Hp { get; set; }
    public float Damage { get; set; }
    public float Interval { get; set; } = 1f;
    public float Range { get; set; }
    public float Speed { get; set; }
    public float Armor { get; set; }
    public float Splash { get; set; }
    /// <summary>
    /// Defaults to 1 when the JSON omits it.
    /// </summary>
    public int BlockCount { get; set; } = 1;
    public float Respawn { get; set; } = 15f;
    public required HeroSpecialDef Special { get; set; }
    public HeroUnlockDef Unlock { get; set; } = new();
    public string Color { get; set; } = "#888888";
}

// ---- tower powerups ("Power Towers") ----

public sealed class PowerupDef
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    public string Description { get; set; } = "";
    public UpgradeLine Line { get; set; }
    public float Cooldown { get; set; }
    public float Radius { get; set; }
    public float Damage { get; set; }
    public int Count { get; set; }
    public float Duration { get; set; }
    public float SoldierHp { get; set; }
    public float SoldierDamage { get; set; }
    public float SoldierInterval { get; set; } = 1f;
    public float SoldierArmor { get; set; }
}

// ---- consumables ----

public sealed class ConsumableDef
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    public ConsumableKind Kind { get; set; }
    public int Price { get; set; }
    public string Description { get; set; } = "";
    public bool Targeted { get; set; }
    public float Damage { get; set; }
    public float BossMaxHpFraction { get; set; }
    public float Radius { get; set; }
    public float Duration { get; set; }
    public int Lives { get; set; }
    public int Gold { get; set; }
}

// ---- persistent upgrades (Workshop) ----

public sealed class UpgradeRankDef
{
    public required string Name { get; set; }
    public string Description { get; set; } = "";
}

public sealed class UpgradeLineDef
{
    public UpgradeLine Id { get; set; }
    public required string Name { get; set; }
    public int IntroducedAtLevel { get; set; }
    /// <summary>
    /// Validate requires exactly MaxRank entries here and in Ranks.
    /// </summary>
    public List<int> Costs { get; set; } = new();
    public List<UpgradeRankDef> Ranks { get; set; } = new();
}

// ---- difficulties ----

public sealed class DifficultyDef
{
    public Difficulty Id { get; set; }
    public required string Name { get; set; }
    public float HpMul { get; set; } = 1;
    public float DamageMul { get; set; } = 1;
    public float BountyMul { get; set; } = 1;
    public float GemMul { get; set; } = 1;
    /// <summary>
    /// Nullable, so an omitted value stays distinct from any number, including 1.
    /// </summary>
    public float? BossHpMul { get; set; }
    public float ResistAdd { get; set; }
    public string Description { get; set; } = "";
}

// ---- levels ----

public sealed class PathDef
{
    public required string Id { get; set; }
    public bool Flying { get; set; }
    /// <summary>
    /// Each point is an [x, y] array that ToVec2 reads by index; Validate requires at least two
    /// points.
    /// </summary>
    public List<float[]> Points { get; set; } = new();
}

public sealed class BuildSpotDef
{
    public float X { get; set; }
    public float Y { get; set; }
    /// <summary>
    /// Optional; stays null when the JSON omits it.
    /// </summary>
    public float[]? Rally { get; set; }
}

public sealed class SpawnDef
{
    public required string Enemy { get; set; }
    public int Count { get; set; } = 1;
    public float Interval { get; set; } = 1f;
    /// <summary>
    /// Must equal the Id of a PathDef in the same level, and that path's Flying flag must match the
    /// enemy's.
    /// </summary>
    public required string Path { get; set; }
    public float Delay { get; set; }
    /// <summary>If set, spawns only on that difficulty (specialist waves).</summary>
    public Difficulty? OnlyOn { get; set; }
}

public sealed class WaveDef
{
    public List<SpawnDef> Spawns { get; set; } = new();

    /// <summary>Spawns in force on this difficulty, honoring per-spawn difficulty gating.</summary>
    public IEnumerable<SpawnDef> SpawnsFor(Difficulty difficulty) => Spawns.Where(s => s.OnlyOn is null || s.OnlyOn == difficulty);
}

public sealed class DecorDef
{
    public required string Art { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Scale { get; set; } = 1f;
    public bool Flip { get; set; }
    public float Rotation { get; set; }
}

public sealed class LevelVisualDef
{
    public string Theme { get; set; } = "meadow";
    public List<DecorDef> Decor { get; set; } = new();
    public List<List<float[]>> Water { get; set; } = new();  // list of polygon rings [[x,y],...]
    public List<List<float[]>> Lava { get; set; } = new();
    public List<float[]> Bridges { get; set; } = new();      // [x, y, angleRadians]
}

public sealed class LevelDef
{
    public int Index { get; set; }
    public required string Id { get; set; }
    public required string Name { get; set; }
    public string Subtitle { get; set; } = "";
    public string Description { get; set; } = "";
    public int StartGold { get; set; }
    public float BountyMul { get; set; } = 1f;
    public int Lives { get; set; } = Rules.StartingLives;
    public bool Tutorial { get; set; }
    /// <summary>
    /// The most tiers any tower on this map may be raised to, set by the map maker. Tower definitions keep their full
    /// arrays; 3 = full progression.
    /// </summary>
    public int MaxTier { get; set; } = 3;
    /// <summary>The most tiers a given tower can reach on this map.</summary>
    public int TiersOf(TowerDef tower)
    {
        // The tier count is capped by both the map and the tower, then walked down past tiers not
        // yet available. Example: MaxTier 3, a tower with 4 tiers, Index 2, Tiers[2].FromMap 5 and
        // Tiers[1].FromMap 0 gives t = 3, which drops to 2 and stops there.
        var t = Math.Min(MaxTier, tower.Tiers.Count);
        while (t > 1 && tower.Tiers[t - 1].FromMap > Index) t -= 1;
        return t;
    }
    public List<string> Towers { get; set; } = new();
    public List<string> Powerups { get; set; } = new();
    public float NextWaveDelay { get; set; } = 18f;
    public List<PathDef> Paths { get; set; } = new();
    public List<BuildSpotDef> BuildSpots { get; set; } = new();
    /// <summary>
    /// Used whenever the level file omits a hero spawn point.
    /// </summary>
    public float[] HeroSpawn { get; set; } = { 1280f, 720f };
    public List<WaveDef> Waves { get; set; } = new();
    /// <summary>Assault-mode reinforcement stages: each lists the enemies that join from its start time on.</summary>
    public List<AssaultStageDef> AssaultStages { get; set; } = new();
    /// <summary>
    /// Keyed by Difficulty; Validate checks only the SpawnSpacing entries inside each tune.
    /// </summary>
    public Dictionary<Difficulty, LevelTuneDef> Tuning { get; set; } = new();
    public LevelVisualDef Visual { get; set; } = new();
}

public sealed class AssaultStageDef
{
    /// <summary>
    /// AssaultStageDef's own summary gives this as the time from which the stage's enemies join.
    /// </summary>
    public float Start { get; set; }
    public List<string> Enemies { get; set; } = new();
}

public sealed class LevelTuneDef
{
    public float HpMul { get; set; } = 1f;
    public float GroundHpMul { get; set; } = 1f;
    public float BossHpMul { get; set; } = 1f;
    public int Gold { get; set; }
    /// <summary>
    /// Keyed by enemy id; Validate requires each key to be a known enemy and each value to be
    /// finite and positive.
    /// </summary>
    public Dictionary<string, float> SpawnSpacing { get; set; } = new();
}

// ---- world map ----

public sealed class WorldPinDef
{
    /// <summary>
    /// Holds a level number as a plain int; nothing in this code checks it against the loaded
    /// levels.
    /// </summary>
    public int Level { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public List<float[]> Trail { get; set; } = new();
}

public sealed class WorldMapDef
{
    public float Width { get; set; }
    public float Height { get; set; }
    public List<WorldPinDef> Pins { get; set; } = new();
    public List<DecorDef> Decor { get; set; } = new();
    public List<List<float[]>> Rivers { get; set; } = new();
    public List<WorldRegionDef> Regions { get; set; } = new();
}

public sealed class WorldRegionDef
{
    public required string Name { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float LabelX { get; set; }
    public float LabelY { get; set; }
    public float Radius { get; set; } = 700f;
    public string Theme { get; set; } = "world";
}

// Small helpers for definition data.
public static class DefExtensions
{
    /// <summary>
    /// Reads only the first two elements; an array with fewer than two throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static Vec2 ToVec2(this float[] p) => new(p[0], p[1]);
    /// <summary>
    /// A missing damage type yields 0, so resistance maps only need to list the types that differ
    /// from zero.
    /// </summary>
    public static float Get(this Dictionary<DamageType, float> resist, DamageType type) =>
        resist.TryGetValue(type, out var v) ? v : 0f;
}
