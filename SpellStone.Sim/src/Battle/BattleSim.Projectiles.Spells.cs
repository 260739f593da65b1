/*
 * Projectiles and ground areas are rented from pools, moved forward each tick and turned into
 * damage. RentProjectile resets every field of a pooled object and adds it to Projectiles.
 * UpdateProjectiles steers homing shots toward their target and moves the others along a timed
 * straight line, then calls Impact when they arrive. Impact deals single-target or splash damage
 * and can start a burning area through AddArea. UpdateAreas ticks each area at 4 Hz and
 * deactivates it when its time runs out. Compact removes the inactive ones at the end of the step.
 */
using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Sim.Battle;

public sealed partial class BattleSim
{
  private Projectile RentProjectile(ProjectileKind kind, string visual, Vec2 start)
  {
    // Pooled objects keep their old values, so every field is reset here. Any field added to
    // Projectile needs a reset line too, or a reused shot inherits the last one's effects.
    var p = projectilePool.Rent();
    p.Id = NewId();
    p.Kind = kind;
    p.Visual = visual;
    p.Pos = p.PrevPos = p.TargetPos = p.Start = start;
    p.Target = null;
    p.TargetId = 0;
    p.Homing = false;
    p.Speed = 0f;
    p.ArcHeight = 0f;
    p.FlightTime = 0f;
    p.Elapsed = 0f;
    p.Damage = 0f;
    p.Splash = 0f;
    p.DamageType = DamageType.Arrow;
    p.SplashHitsAir = false;
    p.SlowFactor = 0f;
    p.SlowDuration = 0f;
    p.BurnDps = 0f;
    p.BurnDuration = 0f;
    p.FreezeDuration = 0f;
    p.StunChance = 0f;
    p.StunDuration = 0f;
    p.GroundBurnDps = 0f;
    p.GroundBurnDuration = 0f;
    p.Crit = false;
    p.Active = true;
    Projectiles.Add(p);
    return p;
  }

  private void UpdateProjectiles()
  {
    foreach (var p in Projectiles)
    {
      if (!p.Active)
        continue;

      // A negative Elapsed is a launch delay; the projectile is fired once it clears.
      if (p.Elapsed < 0f)
      {
        // Example: a delay of -0.2 holds the projectile for 12 ticks at 60 Hz. Its flight time
        // starts counting on the tick after it fires.
        p.Elapsed += Dt;
        if (p.Elapsed >= 0f)
          Emit(BattleEventType.ProjectileFired, p.Id, p.Pos.X, p.Pos.Y);
        continue;
      }

      p.Elapsed += Dt;

      if (p.Homing)
      {
        // The Id check matters because of pool reuse. A dead enemy's object may already be rented
        // again as a new enemy, and a new enemy always has a different Id.
        if (p.Target != null && p.Target.Alive && p.Target.Id == p.TargetId)
          p.TargetPos = p.Target.Pos;
        else
          p.Target = null;   // lost the target; the bolt carries on to the last known spot

        p.Pos = Vec2.MoveTowards(p.Pos, p.TargetPos, p.Speed * Dt);
        // 64 is 8 squared, so the bolt hits once it is within 8 pixels of its aim point.
        if (Vec2.DistanceSquared(p.Pos, p.TargetPos) < 64f)
          Impact(p);
      }
      else
      {
        // A zero FlightTime hits on the first tick. Example: with FlightTime 0.75 and Elapsed
        // 0.375, the shot sits halfway between Start and TargetPos.
        float t = p.FlightTime > 0f ? p.Elapsed / p.FlightTime : 1f;
        p.Pos = Vec2.Lerp(p.Start, p.TargetPos, MathF.Min(1f, t));
        if (t >= 1f)
          Impact(p);
      }
    }
  }

  private void Impact(Projectile p)
  {
    p.Active = false;

    // Splash lands on TargetPos whether or not the target still lives. Without splash, a target
    // lost in flight takes no damage and gets no effects.
    if (p.Splash > 0f)
    {
      DamageArea(p.TargetPos, p.Splash, p.Damage, p.DamageType, p.SplashHitsAir, p);
    }
    else if (p.Target != null && p.Target.Alive && p.Target.Id == p.TargetId)
    {
      ApplyEffects(p.Target, p);
      // Pierce applies only to Arrow-kind projectiles that deal Arrow damage. Hero arrows and
      // thrown spears use other kinds, so they get none.
      DamageEnemy(p.Target, p.Damage, p.DamageType, showHit: true,
        pierce: p.DamageType == DamageType.Arrow && p.Kind == ProjectileKind.Arrow ? Mods.ArrowPierce : 0f,
        crit: p.Crit);
    }

    // The burning patch is 80% of the splash. Example: a meteor with splash 110 leaves an 88-pixel
    // fire.
    if (p.GroundBurnDps > 0f)
      AddArea(AreaKind.BurningGround, p.TargetPos, p.Splash * 0.8f,
        p.GroundBurnDps, DamageType.Fire, hitsAir: false, duration: p.GroundBurnDuration);

    Emit(BattleEventType.ProjectileImpact, p.Id, p.TargetPos.X, p.TargetPos.Y, p.Splash, p.DamageType,
      flag: p.Crit, id2: (int)p.Kind);
  }

  private AreaEffect AddArea(AreaKind kind, Vec2 pos, float radius, float dps, DamageType type,
    bool hitsAir, float duration)
  {
    var a = areaPool.Rent();
    a.Id = NewId();
    a.Kind = kind;
    a.Pos = pos;
    a.Radius = radius;
    a.Dps = dps;
    a.DamageType = type;
    a.HitsAir = hitsAir;
    // TickCd starts at zero, so the first damage or heal tick lands on the area's first update.
    a.Time = 0f;
    a.Duration = duration;
    a.Heal = 0f;
    a.TickCd = 0f;
    a.Active = true;
    Areas.Add(a);
    Emit(BattleEventType.AreaStarted, a.Id, pos.X, pos.Y, radius, type, id2: (int)kind);
    return a;
  }

  private void UpdateAreas()
  {
    foreach (var a in Areas)
    {
      if (!a.Active)
        continue;

      a.Time += Dt;
      a.TickCd -= Dt;

      if (a.TickCd <= 0f)
      {
        // Adding 0.25 instead of setting it keeps the 4 Hz rhythm when Dt does not divide 0.25
        // evenly.
        a.TickCd += 0.25f;   // ticks at 4 Hz, each tick does a quarter second of damage

        float r2 = a.Radius * a.Radius;
        if (a.Dps > 0f)
        {
          foreach (var e in Enemies)
          {
            if (!e.Alive || (e.Flying && !a.HitsAir))
              continue;
            if (Vec2.DistanceSquared(a.Pos, e.Pos) <= r2)
              DamageEnemy(e, a.Dps * 0.25f, a.DamageType, showHit: false);
          }
        }
        if (a.Heal > 0f)
        {
          foreach (var u in Units)
          {
            if (!u.Active || u.Dead || u.Hp >= u.MaxHp)
              continue;
            if (Vec2.DistanceSquared(a.Pos, u.Pos) <= r2)
              u.Hp = MathF.Min(u.MaxHp, u.Hp + a.Heal * 0.25f);
          }
        }
      }

      // An expired area stays in Areas until Compact returns it to the pool at the end of the
      // step.
      if (a.Time >= a.Duration)
      {
        a.Active = false;
        Emit(BattleEventType.AreaEnded, a.Id, a.Pos.X, a.Pos.Y);
      }
    }
  }
}
