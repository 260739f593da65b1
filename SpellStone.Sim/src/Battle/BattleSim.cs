using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Sim.Battle;

/// <summary>
/// The whole tick-based simulation, advanced one fixed 60 Hz tick at a time by Step().
/// All coordinates are design pixels; an enemy's lane is a lateral offset off its path.
/// </summary>
public sealed partial class BattleSim
{
  // ---- Content ---------------------------------------------------------------

  public DataCatalog Catalog { get; }
  public LevelDef Level { get; }
  public BattleLoadout Loadout { get; }
  public DifficultyDef Difficulty { get; }
  public Modifiers Mods { get; }
  public readonly Polyline[] Paths;
  public readonly PathDef[] PathDefs;
  public readonly Tower?[] Spots;
  public readonly Vec2[] SpotPositions;

  /// <summary>The chosen hero, or null.</summary>
  public Unit? Hero { get; private set; }

  // ---- State -----------------------------------------------------------------

  public BattleState State { get; private set; } = BattleState.Running;
  public int Gold { get; private set; }
  public int Lives { get; private set; }
  public int Kills { get; private set; }
  public long Tick { get; private set; }
  public float Time => Tick * Dt;

  public readonly List<Enemy> Enemies = new(256);
  public readonly List<Unit> Units = new(64);
  public readonly List<Projectile> Projectiles = new(512);
  public readonly List<AreaEffect> Areas = new(16);
  public readonly List<BattleEvent> Events = new(256);

  // ---- Internals -------------------------------------------------------------

  private const float Dt = Rules.TickDt;
  private const float BulwarkStun = 1.5f;
  private const float LeapSeconds = 0.55f;

  private readonly Rng rng;
  private int nextId = 1;
  private readonly Pool<Enemy> enemyPool = new(64);
  private readonly Pool<Unit> unitPool = new(16);
  private readonly Pool<Projectile> projectilePool = new(128);
  private readonly Pool<AreaEffect> areaPool = new(8);
  private readonly Enemy?[] chainHits = new Enemy?[16];
  /// <summary>Enemies queued to be placed at the end of the current tick.</summary>
  private readonly List<(EnemyDef Enemy, int Path, float Dist)> pendingSpawns = new(16);
  private readonly float groundHpMul;
  private readonly float[] powerupCd;
  private readonly Dictionary<string, int> consumables;
  private int summonSquads;

  // ---- Run record ------------------------------------------------------------

  private readonly Dictionary<string, int> consumablesUsed = new();
  private readonly HashSet<string> enemiesSeen = new();
  private readonly Dictionary<string, int> killsByEnemy = new();
  private readonly Dictionary<string, int> livesLostTo = new();
  /// <summary>Towers built, by id.</summary>
  private readonly Dictionary<string, int> towersBuilt = new();
  private int upgradesBought;
  private int powerupsCast;
  private int heroSpecialsUsed;
  private int goldEarned;

  /// <summary>If false, the caller drains Events itself; otherwise Step() clears them each tick.</summary>
  public bool AutoClearEvents { get; set; } = true;

  public BattleSim(DataCatalog catalog, LevelDef level, BattleLoadout loadout)
  {
    Catalog = catalog;
    Level = level;
    Loadout = loadout;
    var baseDiff = catalog.Difficulty(loadout.Difficulty);
    // Per-map multipliers, composed into the difficulty once.
    var tune = level.Tuning.GetValueOrDefault(loadout.Difficulty);
    groundHpMul = tune?.GroundHpMul ?? 1f;
    if (tune != null)
    {
      float bossHpMul = baseDiff.BossHpMul ?? baseDiff.HpMul;
      Difficulty = new DifficultyDef
      {
        Id = baseDiff.Id,
        Name = baseDiff.Name,
        Description = baseDiff.Description,
        HpMul = baseDiff.HpMul * tune.HpMul,
        BossHpMul = bossHpMul * tune.HpMul * tune.BossHpMul,
        DamageMul = baseDiff.DamageMul,
        BountyMul = baseDiff.BountyMul,
        ResistAdd = baseDiff.ResistAdd,
        GemMul = baseDiff.GemMul,
      };
    }
    else Difficulty = baseDiff;
    Mods = Modifiers.From(loadout);
    rng = new Rng(loadout.Seed);

    // Copies, so later edits to the level data cannot shift paths or spots mid-battle.
    PathDefs = [.. level.Paths];
    Paths = [.. level.Paths.Select(p => new Polyline([.. p.Points.Select(x => x.ToVec2())]))];
    Spots = new Tower[level.BuildSpots.Count];
    SpotPositions = [.. level.BuildSpots.Select(s => new Vec2(s.X, s.Y))];
    powerupCd = new float[level.Powerups.Count];
    consumables = new Dictionary<string, int>(loadout.Consumables);

    // Map tuning can add gold on top of the level's start gold; without tuning it adds nothing.
    Gold = level.StartGold + (tune?.Gold ?? 0);
    Lives = level.Lives;
    // Waves are built before the hero, and InitWaves throws if a spawn names an enemy the catalog
    // lacks.
    InitWaves();

    // An unknown hero id leaves Hero null rather than failing.
    if (loadout.HeroId != null && catalog.Heroes.TryGetValue(loadout.HeroId, out var hero))
      Hero = CreateHero(hero);
  }

  /// <summary>Sandbox mode: no waves or assault stages run, and lives never run out.</summary>
  public bool Sandbox { get; set; }

  /// <summary>Queue an enemy. It is placed at the end of the next Step.</summary>
  public void SandboxSpawn(string enemyId, int pathIndex, float dist) =>
    pendingSpawns.Add((Catalog.Enemies[enemyId], pathIndex % Paths.Length, dist));

  public void SandboxGold(int gold) => Gold = gold;

  /// <summary>Advance one fixed tick. Nothing here reads a clock or pointer.</summary>
  public void Step()
  {
    if (AutoClearEvents)
      Events.Clear();

    // Events are cleared before this check, so the tick that ended the battle still keeps its
    // Defeat or Victory event only until the next Step.
    if (State != BattleState.Running)
      return;

    // Remember the last positions, so the renderer can blend between the ticks it has seen.
    foreach (var e in Enemies) e.PrevPos = e.Pos;
    foreach (var u in Units) u.PrevPos = u.Pos;
    foreach (var p in Projectiles) p.PrevPos = p.Pos;

    // Order matters: waves spawn before enemies move, units fight before towers fire, and
    // projectiles fly before areas tick.
    if (!Sandbox) UpdateWaves();
    UpdateEnemies();
    UpdateUnits();
    UpdateTowers();
    UpdateProjectiles();
    UpdateAreas();
    // Splits and summons queued during the tick join only now, so no list being walked above grows
    // while it is walked.
    FlushPendingSpawns();

    for (int i = 0; i < powerupCd.Length; i++)
      if (powerupCd[i] > 0f) powerupCd[i] = MathF.Max(0f, powerupCd[i] - Dt);

    // Compaction runs last, so anything killed this tick is still in the lists for every update
    // above.
    Compact();
    Tick++;
    // The end check sees the tick count already advanced, and it sees the enemies left after
    // compaction.
    CheckEnd();
  }

  private void FlushPendingSpawns()
  {
    foreach (var (def, path, dist) in pendingSpawns)
    {
      SpawnEnemy(def, path);
      // SpawnEnemy appends, so the entry just made is always the last one.
      var e = Enemies[^1];
      e.Dist = dist;
      e.Pos = e.PrevPos = Paths[path].SampleLane(dist, e.LaneOffset);
    }
    pendingSpawns.Clear();
  }

  private void CheckEnd()
  {
    if (Sandbox)
    {
      // Sandbox restores lives every tick, so lives never reach zero there.
      Lives = Level.Lives;
    }
    else if (Lives <= 0)
    {
      Lives = 0;
      State = BattleState.Lost;
      Emit(BattleEventType.Defeat);
    }
    else if (WaveNumber == WaveCount && AllWavesSpawned && Enemies.Count == 0 && pendingSpawns.Count == 0)
    {
      State = BattleState.Won;
      Emit(BattleEventType.Victory, value: Rules.StarsFor(Lives));
    }
  }

  /// <summary>Step repeatedly. Convenient for tests and for fast-forward.</summary>
  public void Run(float seconds)
  {
    // Seconds round to whole ticks: 1.0 s is 60 steps and 0.01 s is 1 step; the loop also stops as
    // soon as the battle ends.
    int n = (int)MathF.Round(seconds * Rules.TicksPerSecond);
    for (int i = 0; i < n && State == BattleState.Running; i++)
      Step();
  }

  /// <summary>Outcome summary used for rewards and stats.</summary>
  public BattleResult Result() => new()
  {
    Won = State == BattleState.Won,
    LivesLeft = Lives,
    Stars = State == BattleState.Won ? Rules.StarsFor(Lives) : 0,
    Kills = Kills,
    WavesCleared = State == BattleState.Won ? WaveCount : Math.Max(0, WaveNumber - 1),
    Seconds = Time,
    ConsumablesUsed = new Dictionary<string, int>(consumablesUsed),
    EnemiesSeen = [.. enemiesSeen],
    KillsByEnemy = new Dictionary<string, int>(killsByEnemy),
    LivesLostTo = new Dictionary<string, int>(livesLostTo),
    TowersBuilt = new Dictionary<string, int>(towersBuilt),
    Upgrades = upgradesBought,
    PowerupsCast = powerupsCast,
    HeroSpecials = heroSpecialsUsed,
    GoldEarned = goldEarned,
    LivesLost = livesLostTo.Values.Sum(),
  };

  public int ConsumableCount(string id) => consumables.TryGetValue(id, out var n) ? n : 0;
  public bool HasPowerup(string id) => Level.Powerups.Contains(id);
  public float PowerupCooldown(string id)
  {
    int i = Level.Powerups.IndexOf(id);
    return i < 0 ? 0f : powerupCd[i];
  }

  /// <summary>The full cooldown with upgrades applied — what the button's ring divides by.</summary>
  public float PowerupCooldownTotal(string id) =>
    Catalog.Powerups.TryGetValue(id, out var d) ? PowerupCooldownFor(d) : 0f;

  public float HeroSpecialCooldown => Hero?.SpecialCd ?? 0f;

  public bool TowerAllowed(string towerId) => Level.Towers.Contains(towerId);

  public int BuildCost(string towerId) =>
    Catalog.Towers.TryGetValue(towerId, out var d) ? CostOf(d, 0) : int.MaxValue;

  public int UpgradeCost(int spot)
  {
    var t = TowerAt(spot);
    // The max value means no upgrade, both for an empty spot and for a tower at its top data tier.
    return t == null || t.Tier + 1 >= t.Def.Tiers.Count ? int.MaxValue : CostOf(t.Def, t.Tier + 1);
  }

  /// <summary>Whether the spot's tower has another tier within what the level allows.</summary>
  public bool CanUpgradeTier(int spot)
  {
    var t = TowerAt(spot);
    // The level can cap tiers below what the tower data defines.
    return t != null && t.Tier + 1 < Level.TiersOf(t.Def);
  }

  public int SellValue(int spot)
  {
    var t = TowerAt(spot);
    if (t == null)
      return 0;
    // A full refund holds until wave 1 starts; after that 60% is floored, so 125 spent sells for
    // 75.
    return WaveNumber == 0 ? t.Spent : (int)MathF.Floor(t.Spent * Rules.SellRefund);
  }

  public Tower? TowerAt(int spot) => spot >= 0 && spot < Spots.Length ? Spots[spot] : null;

  /// <summary>A tower's reach at a tier with range upgrades applied; troop towers report their rally reach.</summary>
  public float RangeOf(TowerDef def, int tier)
  {
    switch (def.Category)
    {
      case TowerCategory.Ranged: return def.Tiers[tier].Range * Mods.RangedRange;
      case TowerCategory.Artillery: return def.Tiers[tier].Range * Mods.ArtilleryRange;
      // Troop towers report a fixed 320, the same cap that SetRally and DefaultRally use.
      case TowerCategory.Troops: return Rules.RallyMaxDistance;
      default: return def.Tiers[tier].Range;
    }
  }

  private int CostOf(TowerDef def, int tier)
  {
    int cost = def.Tiers[tier].Cost;
    // Only mage towers take the cost modifier, rounded to the nearest gold: 125 at 0.9 gives 113.
    return def.Category == TowerCategory.Mage ? (int)MathF.Round(cost * Mods.MageCost) : cost;
  }

  // ---- Event helpers ---------------------------------------------------------

  private int NewId() => nextId++;

  private void Emit(BattleEventType type, int id = 0, float x = 0, float y = 0,
    float value = 0, DamageType damageType = DamageType.Pure, bool flag = false, int id2 = 0,
    float x2 = 0f, float y2 = 0f)
  {
    Events.Add(new BattleEvent
    {
      Type = type,
      Id = id,
      Id2 = id2,
      X = x,
      Y = y,
      X2 = x2,
      Y2 = y2,
      Value = value,
      DamageType = damageType,
      Flag = flag,
    });
  }

  // ---- Targeting -------------------------------------------------------------

  /// <summary>Farthest-along: the enemy closest to the exit within range.</summary>
  private Enemy? FindFirst(Vec2 from, float range, bool air, bool ground = true)
  {
    Enemy? best = null;
    // The limit is squared too, and it does not shrink: a closer enemy does not win, only the one
    // with the least Remaining.
    float bestDist = range * range;   // compare squared, no sqrt in the scan
    foreach (var e in Enemies)
    {
      if (!e.Alive)
        continue;
      if (e.Flying ? !air : !ground)
        continue;
      float d = Vec2.DistanceSquared(from, e.Pos);
      if (d > bestDist)
        continue;
      // The first enemy in list order wins a tie on Remaining.
      if (best == null || e.Remaining < best.Remaining)
        best = e;
    }
    return best;
  }

  /// <summary>
  /// The closest enemy to <paramref name="from"/> within <paramref name="range"/>, skipping the
  /// first <paramref name="excludeCount"/> entries of <see cref="chainHits"/>.
  /// </summary>
  private Enemy? FindNearestExcluding(Vec2 from, float range, bool air, int excludeCount)
  {
    Enemy? best = null;
    float bestDist = range * range;
    foreach (var e in Enemies)
    {
      if (!e.Alive || (e.Flying && !air))
        continue;

      bool skip = false;
      // Only the first excludeCount entries are checked, so entries left over from an earlier cast
      // are ignored.
      for (int k = 0; k < excludeCount; k++)
        if (ReferenceEquals(chainHits[k], e)) { skip = true; break; }
      if (skip)
        continue;

      float d = Vec2.DistanceSquared(from, e.Pos);
      if (d > bestDist)
        continue;
      // Unlike FindFirst, this narrows the radius so the nearest enemy wins.
      bestDist = d;
      best = e;
    }
    return best;
  }

  // ---- Compaction ------------------------------------------------------------

  /// <summary>Drops dead/inactive entities at the end of the tick and returns them to the pools.</summary>
  private void Compact()
  {
    // In-place compaction keeps survivors in their original order, which keeps targeting ties
    // deterministic.
    int w = 0;
    for (int r = 0; r < Enemies.Count; r++)
    {
      var e = Enemies[r];
      if (e.Alive)
        Enemies[w++] = e;
      else
        enemyPool.Return(e);
    }
    // Dropped entries are already back in the pool; this only trims the tail.
    Enemies.RemoveRange(w, Enemies.Count - w);

    w = 0;
    for (int r = 0; r < Units.Count; r++)
    {
      var u = Units[r];
      if (u.Active)
        Units[w++] = u;
      else
        unitPool.Return(u);
    }
    Units.RemoveRange(w, Units.Count - w);

    w = 0;
    for (int r = 0; r < Projectiles.Count; r++)
    {
      var p = Projectiles[r];
      if (p.Active)
        Projectiles[w++] = p;
      else
        projectilePool.Return(p);
    }
    Projectiles.RemoveRange(w, Projectiles.Count - w);

    w = 0;
    for (int r = 0; r < Areas.Count; r++)
    {
      var a = Areas[r];
      if (a.Active)
        Areas[w++] = a;
      else
        areaPool.Return(a);
    }
    Areas.RemoveRange(w, Areas.Count - w);
  }
}
