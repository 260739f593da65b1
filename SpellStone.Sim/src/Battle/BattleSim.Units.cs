/*
 * Each tick walks every living enemy through its timed effects, abilities, blocking and movement,
 * in that order. Burn, regeneration, healing and phase summons run even while an enemy is frozen
 * or stunned; a frozen or stunned enemy skips every later step. A blocked enemy stays put and
 * strikes its blocker, and a free one advances along its path and leaks at the end. Hex, vaporize
 * and chill act on build spots, while heal and stomp act on nearby enemies and defenders. Summons
 * go to pendingSpawns and are placed at the end of the step, so Enemies never grows mid-loop.
 */
using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Sim.Battle;

public sealed partial class BattleSim
{
  private void UpdateEnemies()
  {
    foreach (var e in Enemies)
    {
      if (!e.Alive)
        continue;

      // ---- Timed effects ----
      if (e.BurnTime > 0f)
      {
        e.BurnTime -= Dt;
        // Burn ticks every frame with showHit off, so only direct hits emit EnemyHit events.
        DamageEnemy(e, e.BurnDps * Dt, DamageType.Fire, showHit: false);
        if (!e.Alive)
          continue;   // Burned to death this tick.
      }

      // Regeneration pauses while the enemy burns or is blocked. It scales with HpMul but not with
      // the map's ground multiplier.
      if (e.Def.Regen > 0f && e.BurnTime <= 0f && e.BlockedBy == null && e.Hp < e.MaxHp)
        e.Hp = MathF.Min(e.MaxHp, e.Hp + e.Def.Regen * Difficulty.HpMul * Dt);

      if (e.Def.HealInterval > 0f)
      {
        e.HealCd -= Dt;
        if (e.HealCd <= 0f)
        {
          e.HealCd = e.Def.HealInterval;
          // HealAround itself does nothing while the healer is blocked, but the cooldown is still
          // spent.
          HealAround(e);
        }
      }

      // Phase summons trigger at evenly spaced HP thresholds.
      while (e.Phase < e.Def.PhaseSummons.Count && e.Hp <= e.MaxHp * (1f - (e.Phase + 1) / (e.Def.PhaseSummons.Count + 1f)))
        Summon(e, e.Def.PhaseSummons[e.Phase++], phase: true);

      // Freeze is checked before stun, so a frozen enemy's stun and slow timers do not count down
      // until it thaws.
      if (e.FreezeTime > 0f)
      {
        e.FreezeTime -= Dt;
        continue;
      }
      if (e.StunTime > 0f)
      {
        e.StunTime -= Dt;
        continue;
      }

      if (e.BreakthroughTime > 0f) e.BreakthroughTime = MathF.Max(0f, e.BreakthroughTime - Dt);

      // Summoners.
      if (e.Def.SummonInterval > 0f && e.Def.SummonId != null)
      {
        e.SummonCd -= Dt;
        if (e.SummonCd <= 0f)
        {
          e.SummonCd = e.Def.SummonInterval;
          // The "id*count" string lets Summon parse a regular summon the same way as a phase
          // entry.
          Summon(e, $"{e.Def.SummonId}*{e.Def.SummonCount}", phase: false);
        }
      }

      // Hex casters; some alternate between Hex and Vaporize on the same timer.
      if (e.Def.HexInterval > 0f)
      {
        e.HexCd -= Dt;
        if (e.HexCd <= 0f)
        {
          // VaporizeNext flips only after a successful cast. An alternating caster keeps trying
          // the same spell until something is in range.
          bool done = e.Def.AlternateVaporize && e.VaporizeNext
            ? VaporizeNear(e.Pos, e.Def, e.Id)
            : HexNear(e.Pos, e.Def, e.Id);
          // A caster with nothing in range does not spend its spell.
          if (done)
          {
            e.HexCd = e.Def.HexInterval;
            if (e.Def.AlternateVaporize) e.VaporizeNext = !e.VaporizeNext;
          }
        }
      }

      // Chill is a continuous radius check, not an event.
      if (e.Def.ChillRadius > 0f)
        ChillAround(e.Pos, e.Def, e.Id);

      if (e.SlowTime > 0f)
        e.SlowTime -= Dt;

      // AoE stomp: stuns and damages nearby defenders.
      if (e.Def.StompInterval > 0f)
      {
        e.StompCd -= Dt;
        // A stomp that hits nobody leaves StompCd spent, so it is tried again on the next tick.
        if (e.StompCd <= 0f && Stomp(e))
          e.StompCd = e.Def.StompInterval;
      }

      // ---- Blocking ----
      var blocker = e.BlockedBy;
      // The block drops if the enemy became unblockable, or the blocker died or was removed. It
      // also drops if the blocker moved more than 73.6 pixels away while targeting something else.
      if (blocker != null && (
        e.Unblockable || blocker.Dead || !blocker.Active ||
        (!ReferenceEquals(blocker.Target, e) && Vec2.Distance(blocker.Pos, e.Pos) > 73.6f)))
      {
        e.BlockedBy = blocker = null;
      }

      if (blocker != null)
      {
        // Blocked enemies can pressure defenders, but never advance.
        if (Vec2.Distance(blocker.Pos, e.Pos) <= 73.6f)
        {
          // A blocker that drifts out of reach while still targeting this enemy keeps it pinned,
          // but the enemy does not attack.
          e.AttackCd -= Dt;
          if (e.AttackCd <= 0f)
          {
            e.AttackCd = e.Def.AttackInterval;
            DamageUnit(blocker, e.Damage, attacker: e);
          }
        }
        continue;
      }

      // ---- Movement ----
      float spd = e.Speed * (e.SlowTime > 0f ? 1f - e.SlowFactor : 1f);
      // Example: Speed 60 slowed by 0.3 covers 42 pixels per second, 0.7 per tick at 60 Hz.
      e.Dist += spd * Dt;
      if (e.Dist >= e.PathLength)
      {
        LeakEnemy(e);
        continue;
      }
      // Position is always resampled from Dist, so the lane offset holds around bends.
      e.Pos = Paths[e.PathIndex].SampleLane(e.Dist, e.LaneOffset);
    }
  }

  /// <summary>Spawns enemies just ahead of the caster. The entry is "id" or "id*count".</summary>
  private void Summon(Enemy summoner, string entry, bool phase)
  {
    // Example: "x*3" queues three enemies 40, 74 and 108 pixels ahead of the caster. An entry
    // without a star queues one.
    int star = entry.IndexOf('*');
    string id = star < 0 ? entry : entry[..star];
    int count = star < 0 ? 1 : int.Parse(entry[(star + 1)..]);
    if (!Catalog.Enemies.TryGetValue(id, out var def) || count <= 0)
      return;

    for (int i = 0; i < count; i++)
      pendingSpawns.Add((def, summoner.PathIndex,
        MathF.Max(0f, summoner.Dist + 40f + i * 34f)));

    Emit(BattleEventType.EnemySummoned, summoner.Id, summoner.Pos.X, summoner.Pos.Y, count, flag: phase);
  }

  // ---- Hex / chill -----------------------------------------------------------

  /// <summary>Hex: freeze the closest non-troop tower within the hex radius.</summary>
  public bool HexNear(Vec2 at, EnemyDef hexer, int by)
  {
    Tower? best = null;
    // Starting from the radius squared means only towers inside the radius qualify. On equal
    // distances the later spot wins.
    float bestDist = hexer.HexRadius * hexer.HexRadius;
    foreach (var t in Spots)
    {
      if (t == null || t.Frozen || t.Def.Category == TowerCategory.Troops)
        continue;
      float d = Vec2.DistanceSquared(t.Pos, at);
      if (d > bestDist)
        continue;
      bestDist = d;
      best = t;
    }
    if (best == null)
      return false;

    // The hexed tower goes straight to frozen for the caster's FreezeDuration, dropping any chill
    // countdown. UpdateFrost later thaws it.
    best.Frozen = true;
    best.FrozenTime = hexer.FreezeDuration;
    best.ChillTime = 0f;
    Emit(BattleEventType.TowerHexed, by, best.Pos.X, best.Pos.Y, id2: best.Spot, x2: at.X, y2: at.Y);
    return true;
  }

  /// <summary>Vaporize: deletes the closest tower in range outright, permanently.</summary>
  public bool VaporizeNear(Vec2 at, EnemyDef caster, int by)
  {
    Tower? best = null;
    // Unlike hex, vaporize picks any tower, including troop towers and frozen ones.
    float bestDist = caster.HexRadius * caster.HexRadius;
    foreach (var t in Spots)
    {
      if (t == null) continue;
      float d = Vec2.DistanceSquared(t.Pos, at);
      if (d > bestDist) continue;
      bestDist = d; best = t;
    }
    if (best == null) return false;
    // The spot is freed without a refund; the lost Spent goes into the event.
    RemoveTower(best, instant: true);
    Emit(BattleEventType.TowerVaporized, by, best.Pos.X, best.Pos.Y, value: best.Spent,
      id2: best.Spot, x2: at.X, y2: at.Y);
    return true;
  }

  /// <summary>Every tower in range starts counting down to freezing.</summary>
  public void ChillAround(Vec2 at, EnemyDef chiller, int by)
  {
    float r2 = chiller.ChillRadius * chiller.ChillRadius;
    foreach (var t in Spots)
    {
      // Chilled, frozen or freshly thawed: not again until the grace period is over.
      if (t == null || t.Frozen || t.Chilling || t.ChillImmune > 0f)
        continue;
      if (Vec2.DistanceSquared(t.Pos, at) > r2)
        continue;

      // The tap counter resets, and TapTower needs at least one tap to shatter the chill.
      t.ChillTime = t.ChillTotal = chiller.ChillDuration;
      t.FreezeFor = chiller.FreezeDuration;
      t.ChillTaps = 0;
      t.ChillTapsNeeded = Math.Max(1, chiller.ChillTaps);
      Emit(BattleEventType.TowerChilled, by, t.Pos.X, t.Pos.Y, chiller.ChillDuration, id2: t.Spot);
    }
  }

  // ---- Healing / stomp -------------------------------------------------------

  private void HealAround(Enemy healer)
  {
    if (healer.BlockedBy != null) return;   // A blocked healer does not heal.
    float r2 = healer.Def.HealRadius * healer.Def.HealRadius;
    // Heal amount scales with HpMul, like regeneration.
    float amount = healer.Def.HealAmount * Difficulty.HpMul;
    bool healed = false;
    foreach (var e in Enemies)
    {
      if (ReferenceEquals(e, healer) || !e.Alive || e.Hp >= e.MaxHp)
        continue;
      if (Vec2.DistanceSquared(e.Pos, healer.Pos) > r2)
        continue;
      e.Hp = MathF.Min(e.MaxHp, e.Hp + amount);
      healed = true;
    }
    if (healed)
      Emit(BattleEventType.EnemyHealed, healer.Id, healer.Pos.X, healer.Pos.Y, healer.Def.HealRadius);
  }

  private bool Stomp(Enemy e)
  {
    float r2 = e.Def.StompRadius * e.Def.StompRadius;
    bool hit = false;
    foreach (var u in Units)
    {
      // Every active, living unit in the radius is hit, including summons and the hero.
      if (u.Dead || !u.Active || Vec2.DistanceSquared(u.Pos, e.Pos) > r2)
        continue;
      hit = true;
      u.StunTime = MathF.Max(u.StunTime, e.Def.StompStun);
      DamageUnit(u, e.Def.StompDamage * Difficulty.DamageMul, attacker: e);
    }
    if (hit)
    {
      // A stomp grants breakthrough, which breaks the current block.
      e.BreakthroughTime = MathF.Max(e.BreakthroughTime, e.Def.StompBreakthrough);
      // Clearing the block here lets the enemy move on this same tick, because the blocking check
      // comes after the stomp.
      if (e.BreakthroughTime > 0f) e.BlockedBy = null;
      Emit(BattleEventType.EnemyStomp, e.Id, e.Pos.X, e.Pos.Y, e.Def.StompRadius);
    }
    return hit;
  }
}
