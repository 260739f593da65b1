using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Sim.Battle;

// Damage, deaths, leaks, frost and blocking bookkeeping of BattleSim.
public sealed partial class BattleSim
{
  // ---- Damage ----------------------------------------------------------------

  /// <summary>Applies damage (resist reduced), handling death. Returns the damage actually dealt.</summary>
  internal float DamageEnemy(Enemy e, float amount, DamageType type, bool showHit = true, float pierce = 0f, bool crit = false)
  {
    if (!e.Alive || amount <= 0f)
      return 0f;

    if (type != DamageType.Pure)
    {
      float r = e.Resist[(int)type];
      // Full immunity ignores pierce, so an immune enemy takes nothing at all.
      if (r >= 1f)
        return 0f;
      if (r > 0f)
        r = MathF.Max(0f, r - pierce);
      // At resist 0.4 with pierce 0.1 the hit keeps 70% of its damage; at -0.5 it deals 150%.
      amount *= 1f - r;
    }

    e.Hp -= amount;
    if (showHit)
      Emit(BattleEventType.EnemyHit, e.Id, e.Pos.X, e.Pos.Y, amount, type, crit);
    // The killing blow still reports its full amount, even past the remaining HP.
    if (e.Hp <= 0f)
      KillEnemy(e);

    return amount;
  }

  private void KillEnemy(Enemy e)
  {
    e.Alive = false;
    // Alive is cleared first, so DamageEnemy calls made during this death return 0.
    e.Hp = 0f;
    ReleaseEnemy(e);

    // Enemies that split on death.
    if (e.Def.SplitInto != null && Catalog.Enemies.TryGetValue(e.Def.SplitInto, out var spawn))
    {
      for (int i = 0; i < e.Def.SplitCount; i++)
        pendingSpawns.Add((spawn, e.PathIndex, MathF.Max(0f, e.Dist + ((i - (e.Def.SplitCount - 1) / 2f) * 28f))));
      // Queued; they are placed at the end of the tick.
    }

    // Bounty is rounded to the nearest gold: 15 at 1.1 and 1.0 gives 17.
    int bounty = (int)MathF.Round(e.Def.Bounty * Difficulty.BountyMul * Level.BountyMul);
    Gold += bounty;
    goldEarned += bounty;
    Kills++;
    killsByEnemy[e.Def.Id] = killsByEnemy.GetValueOrDefault(e.Def.Id) + 1;
    Emit(BattleEventType.EnemyDied, e.Id, e.Pos.X, e.Pos.Y, bounty);

    // The dying enemy is no longer Alive, so it does not count itself when the others are checked.
    if (Freezes(e.Def))
      ThawAllIfFreed();
  }

  /// <summary>Whether the enemy can freeze towers, by hex or by chill.</summary>
  private static bool Freezes(EnemyDef d) => d.HexInterval > 0f || d.ChillRadius > 0f;

  // ---- Frost -----------------------------------------------------------------

  /// <summary>Counts a chilled tower down to freezing, and a frozen one down to thawing.</summary>
  private void UpdateFrost(Tower t)
  {
    if (t.ChillImmune > 0f) t.ChillImmune -= Dt;

    if (t.Chilling)
    {
      // A chill counts down while Chilling is true; when it hits zero the tower freezes for the
      // chiller's FreezeFor.
      t.ChillTime -= Dt;
      if (t.ChillTime <= 0f)
      {
        t.ChillTime = 0f;
        t.Frozen = true;
        t.FrozenTime = t.FreezeFor;
        Emit(BattleEventType.TowerFrozen, t.Id, t.Pos.X, t.Pos.Y, id2: t.Spot);
      }
    }
    else if (t.Frozen)
    {
      t.FrozenTime -= Dt;
      if (t.FrozenTime <= 0f)
        ThawTower(t, 0);
    }
  }

  private void ThawTower(Tower t, int paid)
  {
    t.Frozen = false;
    t.FrozenTime = 0f;
    // During the 8 s grace ChillAround skips the tower; HexNear does not check it.
    t.ChillImmune = Rules.ChillImmunity;   // A grace period before the tower can be chilled again.
    Emit(BattleEventType.TowerThawed, t.Id, t.Pos.X, t.Pos.Y, paid, flag: paid == 0, id2: t.Spot);
  }

  /// <summary>With no freezing enemy left alive, every tower thaws now.</summary>
  private void ThawAllIfFreed()
  {
    // This walks all enemies, so it runs only when a freezing enemy dies or leaks.
    if (!Enemies.Any(o => o.Alive && Freezes(o.Def))) ThawAll();
  }

  public void ThawAll()
  {
    foreach (var t in Spots)
    {
      if (t == null) continue;
      // Pending chills are also dropped, so nothing freezes once the last freezer is gone.
      t.ChillTime = 0f;
      if (t.Frozen) ThawTower(t, 0);
    }
  }

  // ---- Enemy simulation ------------------------------------------------------

  private void LeakEnemy(Enemy e)
  {
    e.Alive = false;
    ReleaseEnemy(e);
    // Lives can go below zero here; CheckEnd clamps them to 0.
    Lives -= e.Def.LivesCost;
    livesLostTo[e.Def.Id] = livesLostTo.GetValueOrDefault(e.Def.Id) + e.Def.LivesCost;
    Emit(BattleEventType.EnemyLeaked, e.Id, e.Pos.X, e.Pos.Y, e.Def.LivesCost);
    if (Freezes(e.Def))
      ThawAllIfFreed();
  }

  private void ReleaseEnemy(Enemy e)
  {
    e.BlockedBy = null;
    // Units aiming at the gone enemy let go now, so they do not strike a pooled object that gets
    // reused.
    foreach (var u in Units)
      if (ReferenceEquals(u.Target, e))
        u.Target = null;
  }

  /// <summary>Area damage with falloff, optionally applying a projectile's effects.</summary>
  private void DamageArea(Vec2 center, float radius, float amount, DamageType type, bool hitsAir,
    Projectile? effects = null)
  {
    float r2 = radius * radius;
    foreach (var e in Enemies)
    {
      if (!e.Alive || (e.Flying && !hitsAir))
        continue;
      float d2 = Vec2.DistanceSquared(center, e.Pos);
      if (d2 > r2)
        continue;
      // Falloff toward the edge, so art splash reads as a hit zone, not a flat disc.
      float falloff = 1f - 0.4f * MathF.Min(1f, MathF.Sqrt(d2) / radius);
      if (effects != null)
        ApplyEffects(e, effects);
      DamageEnemy(e, amount * falloff, type, showHit: true);
    }
  }

  private void ApplyEffects(Enemy e, Projectile p)
  {
    if (!e.Alive)
      return;
    // Bosses get half the slow, stun and freeze time; burn time is not halved.
    float boss = e.Def.Boss ? 0.5f : 1f;

    if (p.SlowFactor > 0f)
    {
      // A running slow keeps the stronger factor; an expired one is replaced outright.
      e.SlowFactor = e.SlowTime > 0f ? MathF.Max(e.SlowFactor, p.SlowFactor) : p.SlowFactor;
      e.SlowTime = MathF.Max(e.SlowTime, p.SlowDuration * boss);
    }
    if (p.BurnDps > 0f)
    {
      e.BurnDps = e.BurnTime > 0f ? MathF.Max(e.BurnDps, p.BurnDps) : p.BurnDps;
      e.BurnTime = MathF.Max(e.BurnTime, p.BurnDuration);
    }
    // The RNG is drawn only when StunChance is above zero, which keeps the random sequence
    // deterministic.
    if (p.StunChance > 0f && rng.Chance(p.StunChance))
      e.StunTime = MathF.Max(e.StunTime, p.StunDuration * boss);
    if (p.FreezeDuration > 0f)
      e.FreezeTime = MathF.Max(e.FreezeTime, p.FreezeDuration * boss);
  }

  /// <summary>Hit a friendly, after armor and any damage reduction.</summary>
  internal void DamageUnit(Unit u, float amount, Enemy? attacker = null)
  {
    // A leaping hero cannot be hurt.
    if (u.Dead || !u.Active || u.Leaping)
      return;
    // On Expert, bosses deal triple damage to Call to Arms summons.
    if (Difficulty.Id == Data.Difficulty.Expert && attacker is { Def.Boss: true }
      && u.Kind == UnitKind.Summon && u.Visual == "call_to_arms")
      amount *= 3f;
    // Armor comes first, then Bulwark's reduction: armor 0.5 with reduction 0.5 lets 25% through.
    amount *= 1f - u.Armor;
    if (u.BulwarkTime > 0f)
      amount *= 1f - u.DamageReduction;
    u.Hp -= amount;
    u.IdleTime = 0f;

    if (u.Hp <= 0f)
      KillUnit(u);
  }

  private void KillUnit(Unit u)
  {
    // Blockers are freed before Hp drops, so enemies start marching again on the tick their
    // blocker falls.
    ReleaseUnit(u);
    u.Hp = 0f;
    u.Target = null;
    u.Moving = false;

    // Summons leave for good; other units wait out RespawnTime.
    if (u.Kind == UnitKind.Summon)
    {
      u.Active = false;
      Emit(BattleEventType.UnitDied, u.Id, u.Pos.X, u.Pos.Y);
    }
    else
    {
      u.Dead = true;
      u.RespawnTimer = u.RespawnTime;
      Emit(BattleEventType.UnitDied, u.Id, u.Pos.X, u.Pos.Y);
    }
  }

  private void ReleaseUnit(Unit u)
  {
    // Anything this unit was blocking resumes marching.
    foreach (var e in Enemies)
      if (ReferenceEquals(e.BlockedBy, u))
        e.BlockedBy = null;
  }

  /// <summary>How many enemies a melee unit is currently stopping.</summary>
  private int BlockingCount(Unit u)
  {
    int n = 0;
    foreach (var e in Enemies)
      if (ReferenceEquals(e.BlockedBy, u))
        n++;
    return n;
  }
}
