/*
 * Each tick, every attacking tower that is not frozen counts down its cooldown. Once ready, it
 * picks the in-range enemy closest to the exit and fires. Ranged towers launch homing arrows, with
 * a small extra volley every eighth shot when that modifier is on. Mage towers either chain
 * lightning instantly or launch a homing bolt. Artillery lobs a timed shell at where the target is
 * predicted to be. Chain targeting shares the chainHits scratch array with FindNearestExcluding,
 * and the array is cleared after each use. Projectiles made here are resolved later in the same
 * step by UpdateProjectiles.
 */
using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Sim.Battle;

public sealed partial class BattleSim
{
  private void UpdateTowers()
  {
    foreach (var t in Spots)
    {
      if (t == null)
        continue;

      // Frost is updated even for troop towers, because chill can reach them. They skip the rest,
      // since their soldiers fight in UpdateUnits.
      UpdateFrost(t);
      if (t.Frozen || t.Def.Category == TowerCategory.Troops)
        continue;

      // The tick that finishes the cooldown does not fire. The shot comes on a later tick, once
      // Cooldown is at or below zero.
      if (t.Cooldown > 0f)
      {
        t.Cooldown -= Dt;
        continue;
      }

      var data = t.TierDef;
      switch (t.Def.Category)
      {
        case TowerCategory.Ranged:
        {
          var target = FindFirst(t.Pos, data.Range * Mods.RangedRange, t.Def.TargetsAir, ground: true);
          // With no target the cooldown stays spent, so the tower fires on the first tick an enemy
          // enters range.
          if (target == null)
            break;
          t.ShotCount++;
          FireArrow(t, target);
          // Example: with RangedVolley on, shots 8, 16, 24 and so on add up to two extra arrows at
          // the nearest other enemies. Each enemy already aimed at is excluded through chainHits.
          if (Mods.RangedVolley && t.ShotCount % 8 == 0)
          {
            chainHits[0] = target;
            int n = 1;
            while (n < 3)
            {
              var extra = FindNearestExcluding(t.Pos, data.Range * Mods.RangedRange, t.Def.TargetsAir, n);
              if (extra == null) break;
              chainHits[n++] = extra;
              FireArrow(t, extra);
            }
            Array.Clear(chainHits);
          }
          // StatsOf's interval includes the ranged interval modifier.
          t.Cooldown = StatsOf(t.Def, t.Tier).Interval;
          break;
        }

        case TowerCategory.Mage:
        {
          var target = FindFirst(t.Pos, data.Range, t.Def.TargetsAir, ground: true);
          if (target == null)
            break;

          CastMage(t, target);
          // The second cast happens only if the first left the target alive, and it hits that same
          // target.
          if (Mods.MageDoubleCast > 0f && rng.Chance(Mods.MageDoubleCast) && target.Alive)
            CastMage(t, target);
          t.Cooldown = data.Interval;
          break;
        }

        case TowerCategory.Artillery:
        {
          // Ground only.
          var target = FindFirst(t.Pos, data.Range * Mods.ArtilleryRange, air: false, ground: true);
          if (target == null)
            break;
          FireShell(t, target);
          t.Cooldown = data.Interval;
          break;
        }
      }
    }
  }

  /// <summary>Where this tower's shot leaves from — the top of its base, not its feet.</summary>
  private static Vec2 Muzzle(Tower t) => t.Pos + new Vec2(0f, -90f);

  private void FireArrow(Tower t, Enemy target)
  {
    var tier = t.TierDef;
    var p = RentProjectile(ProjectileKind.Arrow,
                           t.Tier >= 3 ? "ballista" : t.Def.Id, Muzzle(t));
    p.Homing = true;
    p.Target = target;
    p.TargetId = target.Id;
    p.TargetPos = target.Pos;
    p.Speed = tier.ProjectileSpeed;
    p.Damage = tier.Damage;
    p.DamageType = t.Def.DamageType;
    // A crit doubles damage before the arrow flies. Impact passes the Crit flag on in its event.
    if (Mods.RangedCritChance > 0f && rng.Chance(Mods.RangedCritChance))
    {
      p.Damage *= 2f;
      p.Crit = true;
    }
    t.AimPos = target.Pos;
    Emit(BattleEventType.TowerFired, t.Id, target.Pos.X, target.Pos.Y, id2: t.Spot);
    Emit(BattleEventType.ProjectileFired, p.Id, p.Pos.X, p.Pos.Y);
  }

  private void CastMage(Tower tower, Enemy target)
  {
    var tier = tower.TierDef;
    tower.AimPos = target.Pos;
    Emit(BattleEventType.TowerFired, tower.Id, target.Pos.X, target.Pos.Y, id2: tower.Spot);

    // stats carries the mage damage modifier and the extra chains. tier still supplies ChainRange
    // and ProjectileSpeed.
    var stats = StatsOf(tower.Def, tower.Tier);
    float hitDamage = stats.Damage;

    if (tier.Chains > 0)
    {
      // Chain lightning: instant multi-target hit, with falloff.
      var from = Muzzle(tower);
      var cur = target;
      // Hits are capped by the 16 slots of chainHits. Example: Chains 3 hits up to four enemies,
      // for 100, 85, 72.25 and about 61.4 damage.
      int limit = Math.Min(chainHits.Length, 1 + stats.Chains);
      int n = 0;
      while (cur != null && n < limit)
      {
        chainHits[n++] = cur;
        Emit(BattleEventType.Lightning, cur.Id, from.X, from.Y, hitDamage, DamageType.Lightning,
          x2: cur.Pos.X, y2: cur.Pos.Y);
        // Each jump starts from the last victim's position. Searching past the first n entries
        // means no enemy is struck twice in one chain.
        from = cur.Pos;
        DamageEnemy(cur, hitDamage, DamageType.Lightning);
        hitDamage *= 0.85f;
        cur = FindNearestExcluding(from, tier.ChainRange, tower.Def.TargetsAir, n);
      }
      Array.Clear(chainHits);
    }
    else
    {
      var p = RentProjectile(ProjectileKind.Bolt, tower.Def.Id, Muzzle(tower));
      p.Homing = true;
      p.Target = target;
      p.TargetId = target.Id;
      p.TargetPos = target.Pos;
      p.Speed = tier.ProjectileSpeed;
      p.Damage = hitDamage;
      p.DamageType = tower.Def.DamageType;
      p.SlowFactor = stats.Slow;
      p.SlowDuration = stats.SlowSeconds;
      p.BurnDps = stats.BurnDps;
      p.BurnDuration = stats.BurnSeconds;
      Emit(BattleEventType.ProjectileFired, p.Id, p.Pos.X, p.Pos.Y);
    }
  }

  private void FireShell(Tower t, Enemy target)
  {
    var tier = t.TierDef;
    var from = Muzzle(t);
    // Example: 600 pixels at speed 400 gives 1.5 s, clamped to 1.2. 200 pixels gives 0.5, raised
    // to 0.6.
    float dist = Vec2.Distance(from, target.Pos);
    float flight = Math.Clamp(dist / tier.ProjectileSpeed, 0.6f, 1.2f);

    // Aim where the enemy will be, so small movement does not waste the shot.
    var aim = target.Pos;
    // Blocked or Disabled enemies are aimed at where they stand. For others, the lead uses the
    // slowed speed and is capped at the end of the path.
    if (target.BlockedBy == null && !target.Disabled)
    {
      float spd = target.Speed * (target.SlowTime > 0f ? 1f - target.SlowFactor : 1f);
      aim = Paths[target.PathIndex].SampleLane(MathF.Min(target.PathLength, target.Dist + spd * flight), target.LaneOffset);
    }

    var p = RentProjectile(ProjectileKind.Shell, t.Tier >= 3 ? "slab" : t.Def.Id, from);
    p.TargetPos = aim;
    p.FlightTime = flight;
    p.ArcHeight = 260f;
    var stats = StatsOf(t.Def, t.Tier);
    p.Damage = stats.Damage;
    p.DamageType = DamageType.Blast;
    p.Splash = stats.Splash;
    p.SlowFactor = stats.Slow;
    p.SlowDuration = stats.SlowSeconds;
    // Stun chance comes only from the loadout modifiers. The 0.5 s stun is halved against bosses
    // in ApplyEffects.
    p.StunChance = Mods.ArtilleryStunChance;
    p.StunDuration = 0.5f;

    t.AimPos = aim;
    Emit(BattleEventType.TowerFired, t.Id, aim.X, aim.Y, id2: t.Spot);
    Emit(BattleEventType.ProjectileFired, p.Id, p.Pos.X, p.Pos.Y);
  }
}
