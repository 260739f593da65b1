using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Sim.Battle;

public sealed partial class BattleSim
{
  private Unit RentUnit(UnitKind kind, string visual, Vec2 pos)
  {
    // Pooled units keep old state, so every field is reset below; a new field must be reset here
    // too.
    var u = unitPool.Rent();
    u.Id = NewId();
    u.Kind = kind;
    u.Visual = visual;
    u.Owner = null;
    u.Squad = 0;
    u.Slot = 0;
    u.Pos = u.PrevPos = u.Home = pos;
    // MaxHp 1 is only a placeholder; every caller sets real stats.
    u.MaxHp = u.Hp = 1f;
    u.Speed = 0f;
    u.Armor = 0f;
    u.Damage = 0f;
    u.DamageType = DamageType.Melee;
    u.Interval = 0f;
    u.RangedDamage = 0f;
    u.RangedRange = 0f;
    u.RangedInterval = 0f;
    u.RangedHitsAir = false;
    u.BlockCount = 1;
    u.AttackCd = 0f;
    u.RangedCd = 0f;
    u.IdleTime = 0f;
    u.StunTime = 0f;
    u.Dead = false;
    u.RespawnTime = 0f;
    u.RespawnTimer = 0f;
    u.Ttl = 0f;
    u.Target = null;
    u.Hero = null;
    u.Moving = false;
    u.MoveTarget = pos;
    u.Splash = 0f;
    u.SpecialCd = 0f;
    u.SpecialCooldown = 0f;
    u.BulwarkTime = 0f;
    u.DamageReduction = 0f;
    u.LeapTime = u.LeapDuration = 0f;
    u.Ranged = false;
    u.Active = true;
    u.FacingSign = 1;
    Units.Add(u);
    return u;
  }

  private Unit CreateHero(HeroDef def)
  {
    var u = RentUnit(UnitKind.Hero, def.Id, Level.HeroSpawn.ToVec2());
    u.Hero = def;
    u.MaxHp = u.Hp = def.Hp * Mods.HeroHp;
    // Hero armor is capped at 85%, matching the troop and summon caps.
    u.Armor = MathF.Min(HeroTraining.MaxArmor, def.Armor + Mods.HeroArmorAdd);
    u.Speed = def.Speed * Mods.HeroSpeed;
    u.Interval = def.Interval;
    u.Ranged = def.Ranged;
    // A ranged hero stands off and shoots, so it does not block; a melee hero engages up to its count.
    u.BlockCount = def.Ranged ? 0 : def.BlockCount;
    u.DamageType = def.DamageType;
    if (def.Ranged)
    {
      u.RangedDamage = def.Damage * Mods.HeroDamage;
      u.RangedRange = def.Range * Mods.HeroRange;
      u.RangedInterval = def.Interval;
      u.RangedHitsAir = def.HitsAir;
      u.Splash = def.Splash;
    }
    else
    {
      u.Damage = def.Damage * Mods.HeroDamage;
    }
    u.RespawnTime = def.Respawn;
    u.SpecialCooldown = def.Special.Cooldown * Mods.HeroSpecialCooldown;
    Emit(BattleEventType.UnitSpawned, u.Id, u.Pos.X, u.Pos.Y);
    return u;
  }

  private void UpdateUnits()
  {
    foreach (var u in Units)
    {
      if (!u.Active)
        continue;

      if (u.Dead)
      {
        u.RespawnTimer -= Dt;
        // A soldier of a frozen tower stays dead until its tower thaws.
        if (u.RespawnTimer <= 0f && !(u.Owner?.Frozen ?? false))
          Respawn(u);
        continue;
      }

      if (u.Kind == UnitKind.Summon)
      {
        u.Ttl -= Dt;
        if (u.Ttl <= 0f)
        {
          // An expired summon frees what it blocks before it leaves, the same as on death.
          ReleaseUnit(u);
          u.Active = false;
          Emit(BattleEventType.UnitRemoved, u.Id, u.Pos.X, u.Pos.Y);
          continue;
        }
      }

      if (u.Kind == UnitKind.Hero)
      {
        if (u.SpecialCd > 0f) u.SpecialCd -= Dt;
        if (u.BulwarkTime > 0f) u.BulwarkTime -= Dt;
        if (u.Leaping)
        {
          // In flight the hero takes no part in combat; LandLeap does the damage.
          u.LeapTime += Dt;
          // Progress is clamped so the last step lands exactly on LeapTo.
          float progress = MathF.Min(1f, u.LeapTime / u.LeapDuration);
          u.Pos = Vec2.Lerp(u.LeapFrom, u.LeapTo, progress);
          if (MathF.Abs(u.LeapTo.X - u.LeapFrom.X) > 2f) u.FacingSign = u.LeapTo.X >= u.LeapFrom.X ? 1 : -1;
          if (progress >= 1f)
            LandLeap(u);
          continue;
        }
      }

      if (u.StunTime > 0f)
      {
        u.StunTime -= Dt;
        continue;
      }

      if (u.AttackCd > 0f) u.AttackCd -= Dt;
      if (u.RangedCd > 0f) u.RangedCd -= Dt;

      // Hero manual move: head to the tapped spot, then hold there.
      if (u.Moving)
      {
        MoveUnit(u, u.MoveTarget);
        // Within 2 px, 4 being 2 squared, the move ends and the spot becomes the new post.
        if (Vec2.DistanceSquared(u.Pos, u.MoveTarget) < 4f)
        {
          u.Moving = false; u.Home = u.Pos;
        }
        continue;
      }

      var home = u.Home;
      // Heroes and summons reach a little further than soldiers.
      float reach = Rules.SoldierEngageRadius
        * (u.Kind == UnitKind.Soldier ? Mods.RallyRange : u.Kind == UnitKind.Hero ? 1.2f * Mods.HeroRange : 1.2f);

      // Current melee target: drop it if dead, flying, or out of reach.
      var t = u.Target;
      // Targets are dropped only past 1.6 times reach from home, which gives a margin so units do
      // not flip between targets at the edge.
      if (t != null && (!t.Alive || t.Flying || Vec2.Distance(t.Pos, home) > reach * 1.6f))
      {
        if (ReferenceEquals(t.BlockedBy, u))
          t.BlockedBy = null;
        t = u.Target = null;
      }

      // Units with no melee damage never take a melee target.
      if (t == null && u.Damage > 0f)
        u.Target = t = AcquireMeleeTarget(u, home, reach);

      if (t != null)
      {
        u.IdleTime = 0f;
        float d = Vec2.Distance(u.Pos, t.Pos);
        // 46 is the melee contact distance; the approach point stops at 36.8, inside it.
        if (d > Rules.MeleeReach)
        {
          // March on the enemy, keeping a little separation so several units can circle.
          var dir = (u.Pos - t.Pos).Normalized();
          // When standing right on the target the direction is zero, so a fixed side is chosen.
          if (dir.LengthSquared < 0.5f) dir = new Vec2(-1f, 0f);
          MoveUnit(u, t.Pos + dir * 36.8f);
        }
        else
        {
          // A melee unit blocks only free enemies, up to its BlockCount.
          if (!t.Unblockable && t.BlockedBy == null && BlockingCount(u) < u.BlockCount)
            t.BlockedBy = u;
          if (u.Kind == UnitKind.Hero && u.BlockCount > 1)
            BlockExtra(u);
          u.FacingSign = t.Pos.X >= u.Pos.X ? 1 : -1;
          if (u.AttackCd <= 0f)
          {
            u.AttackCd = u.Interval;
            Emit(BattleEventType.UnitAttack, u.Id, t.Pos.X, t.Pos.Y);
            DamageEnemy(t, u.Damage, u.DamageType);
          }
        }
        continue;
      }

      // No melee work: a ranged-capable unit takes a shot at anything in range, then waits at its post.
      if (u.RangedDamage > 0f && u.RangedCd <= 0f)
      {
        var shot = FindFirst(u.Pos, u.RangedRange, u.RangedHitsAir, ground: true);
        if (shot != null)
        {
          u.RangedCd = u.RangedInterval;
          u.FacingSign = shot.Pos.X >= u.Pos.X ? 1 : -1;
          FireUnitRanged(u, shot);
        }
      }

      // Nothing to fight: return to post and idle (slow regen after 2 s).
      if (Vec2.DistanceSquared(u.Pos, home) > 9f)
      {
        MoveUnit(u, home);
      }
      else
      {
        u.IdleTime += Dt;
        // After 2 s idle the unit heals 6% of max HP per second, scaled by IdleHeal.
        if (u.IdleTime > 2f && u.Hp < u.MaxHp)
          u.Hp = MathF.Min(u.MaxHp, u.Hp + u.MaxHp * 0.06f * Mods.IdleHeal * Dt);
      }
    }
  }

  private void MoveUnit(Unit u, Vec2 dest)
  {
    // Only turn for a real lateral move — a mostly vertical step should not flip the sprite.
    if (MathF.Abs(dest.X - u.Pos.X) > 2f)
      u.FacingSign = dest.X >= u.Pos.X ? 1 : -1;
    u.Pos = Vec2.MoveTowards(u.Pos, dest, u.Speed * Dt);
  }

  /// <summary>An enemy the unit can attack: prefers one not already engaged, picking the nearest such.</summary>
  private Enemy? AcquireMeleeTarget(Unit u, Vec2 center, float radius)
  {
    Enemy? free = null; Enemy? contested = null;
    float freeD = radius * radius, contD = radius * radius;
    foreach (var e in Enemies)
    {
      if (!e.Alive || e.Flying) continue;
      float d = Vec2.DistanceSquared(center, e.Pos);
      if (e.BlockedBy == null || ReferenceEquals(e.BlockedBy, u))
      {
        // The comparison uses <=, so on a tie the later enemy in the list wins.
        if (d <= freeD) { freeD = d; free = e; }
      }
      else if (d <= contD) { contD = d; contested = e; }   // only used as a last resort so units still converge
    }
    return free ?? contested;
  }

  /// <summary>Extra blocking slots for a hero: claim more nearby enemies up to BlockCount.</summary>
  private void BlockExtra(Unit hero)
  {
    int have = BlockingCount(hero);
    if (have >= hero.BlockCount) return;
    float r2 = 69f * 69f;
    foreach (var e in Enemies)
    {
      if (have >= hero.BlockCount) break;
      // Only free, blockable ground enemies within 69 are claimed.
      if (!e.Alive || e.Flying || e.Unblockable || e.BlockedBy != null) continue;
      if (Vec2.DistanceSquared(hero.Pos, e.Pos) > r2) continue;
      e.BlockedBy = hero;
      have++;
    }
  }

  private void Respawn(Unit u)
  {
    u.Dead = false;
    u.Hp = u.MaxHp;
    u.StunTime = 0f;
    u.Target = null;
    if (u.Kind == UnitKind.Hero)
    {
      // The hero respawns at its spawn point, not at its last post.
      u.MoveTarget = u.Home = u.PrevPos = u.Pos = Level.HeroSpawn.ToVec2();
      Emit(BattleEventType.HeroRespawned, u.Id, u.Pos.X, u.Pos.Y);
    }
    else if (u.Owner != null)
    {
      // Soldiers reappear at the tower but keep their Home, so they walk back to the rally.
      u.PrevPos = u.Pos = u.Owner.Pos;
      Emit(BattleEventType.UnitSpawned, u.Id, u.Pos.X, u.Pos.Y);
    }
  }

  /// <summary>A ranged fighter's shot: its own hit on arrival, hero-flavoured kind when a hero fires.</summary>
  private void FireUnitRanged(Unit u, Enemy target)
  {
    bool hero = u.Kind == UnitKind.Hero;
    bool magic = hero && u.DamageType != DamageType.Arrow;
    var p = RentProjectile(hero ? (magic ? ProjectileKind.HeroBolt : ProjectileKind.HeroArrow) : ProjectileKind.ThrownSpear,
                           u.Visual, u.Pos + new Vec2(0f, -40f));
    p.Homing = true;
    p.Target = target;
    p.TargetId = target.Id;
    p.TargetPos = target.Pos;
    p.Speed = magic ? 700f : 1000f;
    p.Damage = u.RangedDamage;
    p.DamageType = hero ? u.DamageType : DamageType.Arrow;
    p.Splash = u.Splash;
    p.SplashHitsAir = true;
    // A frost hero's shots also slow.
    if (hero && u.DamageType == DamageType.Frost)
    {
      // Frost heroes slow by 30% for the same 1.5 s used for the Bulwark stun.
      p.SlowFactor = 0.3f;
      p.SlowDuration = BulwarkStun;
    }
    Emit(BattleEventType.UnitAttack, u.Id, target.Pos.X, target.Pos.Y, flag: true);
    Emit(BattleEventType.ProjectileFired, p.Id, p.Pos.X, p.Pos.Y);
  }
}
