using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Sim.Battle;

public sealed partial class BattleSim
{
  #region Supporting types

  private sealed class SpawnRun
  {
    public required EnemyDef Enemy;
    public int PathIndex;
    public int Remaining;
    public float Timer;
    public float Interval;
  }

  #endregion

  // Unit offsets around a rally point, by slot.
  static readonly Vec2[] Formation =
  {
    new Vec2(0f, -26f),
    new Vec2(-30f, 20f),
    new Vec2(30f, 20f),
    new Vec2(0f, 44f),
  };

  private SpawnRun ToSpawnRun(SpawnDef s) => new()
  {
    Enemy = Catalog.Enemies[s.Enemy],
    PathIndex = Level.Paths.FindIndex(p => p.Id == s.Path),
    Remaining = s.Count,
    Timer = s.Delay,
    Interval = s.Interval * (Level.Tuning.GetValueOrDefault(Loadout.Difficulty)?
      .SpawnSpacing.GetValueOrDefault(s.Enemy, 1f) ?? 1f),
  };

  // ---- Waves -----------------------------------------------------------------

  /// <summary>Progress through the level's assault stages, or 0 when there are none. Starts with wave 1.</summary>
  public int AssaultStage { get; private set; }

  /// <summary>The current wave. 0 means none has been started yet.</summary>
  public int WaveNumber { get; private set; }

  /// <summary>Every wave in the level's own order. WaveNumber is how many have been called.</summary>
  public int WaveCount => Level.Waves.Count;

  /// <summary>Seconds until the next wave auto-starts, or -1 while one is running.</summary>
  public float NextWaveTimer => nextWaveTimer;

  /// <summary>
  /// The first wave can always be called; later ones only during the countdown between waves.
  /// </summary>
  public bool CanCallWave => State == BattleState.Running && (WaveNumber == 0 || nextWaveTimer > 0f);

  /// <summary>Whether every wave has been called and has finished spawning.</summary>
  public bool AllWavesSpawned => WaveNumber == WaveCount && (WaveCount == 0 || WaveSpawned(WaveCount - 1));

  private SpawnRun[][] waves = [];

  /// <summary>-1 while a wave is running; otherwise the wait before the next one.</summary>
  private float nextWaveTimer = -1f;

  private long assaultStartTick;

  /// <exception cref="KeyNotFoundException">A spawn names an enemy the catalog does not define.</exception>
  private void InitWaves()
  {
    // The spawns of each wave depend on the chosen difficulty.
    waves = [.. Level.Waves.Select(w => w.SpawnsFor(Loadout.Difficulty).Select(ToSpawnRun).ToArray())];
  }

  private bool WaveSpawned(int waveIndex)
  {
    foreach (var run in waves[waveIndex])
      if (run.Remaining > 0)
        return false;
    return true;
  }

  /// <summary>
  /// Which paths the next wave spawns on, each once, in first-use order.
  /// </summary>
  public IEnumerable<int> NextWavePaths() =>
    WaveNumber >= WaveCount ? [] : waves[WaveNumber].Select(r => r.PathIndex).Distinct();

  /// <summary>
  /// Every enemy the next wave is made of, each once, in first-use order.
  /// </summary>
  public IEnumerable<string> NextWaveEnemies() =>
    WaveNumber >= WaveCount ? [] : waves[WaveNumber].Select(r => r.Enemy.Id).Distinct();

  /// <summary>
  /// Start a wave early. After the first wave, the time left pays two gold per second
  /// (rounded up) and is taken off every powerup cooldown.
  /// </summary>
  public bool CallWave()
  {
    if (!CanCallWave)
      return false;
    if (WaveNumber > 0)
    {
      // 3.2 s left pays 7 gold.
      int bonus = (int)MathF.Ceiling(nextWaveTimer * Rules.CallEarlyGoldPerSecond);
      Gold += bonus;
      for (int i = 0; i < powerupCd.Length; i++)
        powerupCd[i] = MathF.Max(0f, powerupCd[i] - nextWaveTimer);
      Emit(BattleEventType.WaveCalledEarly, 0, 0f, 0f, bonus);
    }
    StartNextWave();
    return true;
  }

  private void StartNextWave()
  {
    WaveNumber++;
    // The assault clock starts only at wave 1, and only on levels that have stages.
    if (Level.AssaultStages.Count > 0 && WaveNumber == 1)
    {
      assaultStartTick = Tick;
      AssaultStage = 1;
    }
    nextWaveTimer = -1f;
    Emit(BattleEventType.WaveStarted, 0, 0f, 0f, WaveNumber);
  }

  private void UpdateWaves()
  {
    if (AssaultStage > 0)
      while (AssaultStage < Level.AssaultStages.Count &&
        (Tick - assaultStartTick) * Dt >= Level.AssaultStages[AssaultStage].Start)
      {
        AssaultStage++;
        Emit(BattleEventType.AssaultStageStarted, 0, 0f, 0f, AssaultStage);
      }
    // Earlier waves keep spawning, so overlapping waves continue.
    for (int w = 0; w < WaveNumber; w++)
    {
      foreach (var run in waves[w])
      {
        if (run.Remaining <= 0)
          continue;
        run.Timer -= Dt;
        // Carrying the timer over keeps spacing exact even when the interval is shorter than a
        // tick.
        while (run.Remaining > 0 && run.Timer <= 0f)
        {
          SpawnEnemy(run.Enemy, run.PathIndex);
          run.Remaining--;
          run.Timer += run.Interval;
        }
      }
    }

    // The countdown starts only after the current wave has fully spawned, and never after the last
    // wave.
    if (WaveNumber > 0 && WaveNumber < WaveCount && nextWaveTimer < 0f && WaveSpawned(WaveNumber - 1))
      nextWaveTimer = Level.NextWaveDelay;

    if (nextWaveTimer >= 0f)
    {
      nextWaveTimer -= Dt;
      if (nextWaveTimer <= 0f)
        StartNextWave();
    }
  }
}
