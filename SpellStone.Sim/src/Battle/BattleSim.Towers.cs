/*
 * Enemies are created here from their definitions with difficulty-scaled stats. Tower tier data is
 * also combined with loadout modifiers into effective stats. SpawnEnemy rents a pooled enemy,
 * resets its timers and status, and places it at the start of its path. SpawnForTest, like the
 * end-of-tick spawn flush, then moves the new enemy to a chosen distance. StatsOf is where tier
 * values meet modifiers for the firing and soldier code.
 */
using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Sim.Battle;

/// <summary>
/// Enemy spawning and tower stat resolution.
/// </summary>
public sealed partial class BattleSim
{
  internal Enemy SpawnForTest(string enemyId, int pathIndex, float dist)
  {
    // SpawnEnemy appends to Enemies, so the last entry is the new enemy.
    SpawnEnemy(Catalog.Enemies[enemyId], pathIndex);
    var e = Enemies[^1];
    e.Dist = dist;
    e.Pos = e.PrevPos = Paths[pathIndex].SampleLane(dist, e.LaneOffset);
    return e;
  }

  private void SpawnEnemy(EnemyDef def, int pathIndex)
  {
    var e = enemyPool.Rent();
    var line = Paths[pathIndex];
    e.Id = NewId();
    e.Def = def;
    e.PathIndex = pathIndex;
    e.PathLength = line.Length;
    // Non-boss enemies get a lane offset from a random step times Rules.LaneOffset. Bosses walk
    // the path's centre line.
    e.LaneOffset = def.Boss ? 0f : (rng.Next(3) - 1) * Rules.LaneOffset;
    e.Dist = 0f;
    e.Pos = e.PrevPos = line.SampleLane(0f, e.LaneOffset);
    // Example: base Hp 100, HpMul 1.5 and a ground multiplier of 1.2 give 180. A boss uses
    // BossHpMul when it is set, and flying enemies ignore the ground multiplier.
    e.Hp = e.MaxHp = def.Hp * (def.Boss ? (Difficulty.BossHpMul ?? Difficulty.HpMul) : Difficulty.HpMul) * (def.Flying ? 1f : groundHpMul);
    e.Speed = def.Speed;
    e.Damage = def.Damage * Difficulty.DamageMul;
    // Example: a base resist of 0.8 with ResistAdd 0.2 becomes 0.9, not immunity. An innate 1.0
    // stays 1.0, and -0.7 rises to -0.5.
    foreach (var type in DamageTypes.All)
      // Full immunity (1.0) is kept as is; everything else is shifted by the difficulty and clamped.
      e.Resist[(int)type] = def.Resist.Get(type) >= 1f ? 1f
        : Math.Clamp(def.Resist.Get(type) + Difficulty.ResistAdd, -0.5f, 0.9f);
    // Pooled enemies keep old statuses, so every timer is zeroed here.
    e.FreezeTime = e.StunTime = e.BurnTime = e.BurnDps = e.SlowTime = e.SlowFactor = 0f;
    e.AttackCd = 0f;
    e.StompCd = def.StompInterval;
    e.BreakthroughTime = 0f;
    e.HealCd = def.HealInterval;
    e.SummonCd = def.SummonInterval;
    e.HexCd = def.HexInterval * 0.5f;   // Casters open at half their interval.
    e.VaporizeNext = false;
    e.Phase = 0;
    e.BlockedBy = null;
    e.Alive = true;
    Enemies.Add(e);
    enemiesSeen.Add(def.Id);
    Emit(BattleEventType.EnemySpawned, e.Id, e.Pos.X, e.Pos.Y);
  }

  // ---- Towers ----------------------------------------------------------------

  /// <summary>Effective per-tier stats after the loadout's modifiers.</summary>
  public TowerStats StatsOf(TowerDef def, int tierIndex)
  {
    var t = def.Tiers[tierIndex];
    // Only mage and artillery damage take a category multiplier.
    float dmg = t.Damage *
      (def.Category == TowerCategory.Mage ? Mods.MageDamage :
       def.Category == TowerCategory.Artillery ? Mods.ArtilleryDamage : 1f);
    bool art = def.Category == TowerCategory.Artillery;
    // Artillery replaces the tier's slow with the rubble modifier, which then lasts BulwarkStun,
    // 1.5 s. Other towers that slow get the frost duration add. Chains get the storm add only if
    // the tier chains at all.
    return new TowerStats(
      dmg,
      t.Interval * (def.Category == TowerCategory.Ranged ? Mods.RangedInterval : 1f),
      RangeOf(def, tierIndex),
      t.Splash * (art ? Mods.ArtillerySplash : 1f),
      art ? Mods.RubbleSlow : t.SlowFactor,
      art ? (Mods.RubbleSlow > 0f ? BulwarkStun : 0f) : t.SlowDuration > 0 ? t.SlowDuration + Mods.FrostSlowDurationAdd : 0f,
      t.BurnDps * Mods.BurnDps,
      t.BurnDuration,
      t.Chains > 0 ? t.Chains + Mods.StormChainsAdd : 0,
      t.SoldierHp * Mods.TroopHp,
      t.SoldierDamage * Mods.TroopDamage,
      MathF.Min(0.85f, t.SoldierArmor + Mods.TroopArmorAdd),
      t.Respawn * Mods.TroopRespawn,
      t.SoldierCount,
      t.SoldierInterval,
      t.SoldierRangedDamage,
      t.SoldierRangedRange,
      t.SoldierRangedInterval);
  }
}
