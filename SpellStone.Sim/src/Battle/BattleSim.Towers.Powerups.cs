/*
 * Level powerups and consumables are cast from player commands here, and troop soldiers take on
 * their tower's resolved stats. CastPowerup checks the powerup slot's cooldown. It then either
 * queues a staggered salvo of meteor projectiles or rents summoned units that share one squad
 * number, and restarts the slot's cooldown. UseConsumable applies an instant effect, drops a
 * charge projectile, or adds lives or gold; it then spends one of the consumable and records the
 * use. Meteors and charges do their damage later, through the projectile update.
 */
using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Sim.Battle;

public sealed partial class BattleSim
{
  /// <summary>Cooldown for one of the level's powerups, after upgrades have had their say.</summary>
  private float PowerupCooldownFor(PowerupDef def)
  {
    // Example: a meteor powerup with Cooldown 40 and MeteorCooldownAdd -10 waits 30 s. Reductions
    // that would go below 5 s stop at 5.
    switch (def.Line)
    {
      case UpgradeLine.Meteor: return MathF.Max(5f, def.Cooldown + Mods.MeteorCooldownAdd);
      case UpgradeLine.CallToArms: return MathF.Max(5f, def.Cooldown + Mods.SummonCooldownAdd);
      default: return def.Cooldown;
    }
  }

  public bool CastPowerup(string id, Vec2 pos)
  {
    if (!Accepting) return false;
    // The slot index ties the id to powerupCd. An id the level does not list is rejected before
    // the catalog is consulted.
    int idx = Level.Powerups.IndexOf(id);
    if (idx < 0 || powerupCd[idx] > 0f || !Catalog.Powerups.TryGetValue(id, out var def))
      return false;

    if (def.Line == UpgradeLine.Meteor)
    {
      // Example: Count 3 with MeteorCountAdd 1 drops four meteors with Elapsed 0, -0.2, -0.4 and
      // -0.6. Each lands somewhere within 70% of the radius around the tap. A giant meteor then
      // follows at -1.1.
      int count = def.Count + Mods.MeteorCountAdd;
      for (int i = 0; i < count; i++)
        LaunchMeteor(pos + rng.InCircle(def.Radius * 0.7f), def.Damage * Mods.MeteorDamage,
          110f, -i * 0.2f, ProjectileKind.Meteor);
      if (Mods.MeteorGiant)
        LaunchMeteor(pos, def.Damage * Mods.MeteorDamage * 2f, 200f,
          -count * 0.2f - 0.3f, ProjectileKind.GiantMeteor);
    }
    else
    {
      // A summon volley shares a squad, so one tap's summons can be moved as a group.
      int total = def.Count + Mods.SummonCountAdd;
      // Pre-incrementing keeps squad numbers above zero, which MoveSummons requires.
      int squad = ++summonSquads;
      for (int i = 0; i < total; i++)
      {
        // Formation has four offsets, so a fifth summon wraps to slot 0's spot and stands on the
        // first one.
        var u = RentUnit(UnitKind.Summon, def.Id, pos + Formation[i % Formation.Length] * 1.2f);
        u.Home = u.Pos;
        u.Squad = squad;
        u.Slot = i;
        u.MaxHp = u.Hp = def.SoldierHp * Mods.SummonHp;
        u.Damage = def.SoldierDamage;
        u.Interval = def.SoldierInterval;
        // Armor is capped at 0.85, so modifiers can never make summons immune.
        u.Armor = MathF.Min(0.85f, def.SoldierArmor + Mods.SummonArmorAdd);
        u.Speed = 170f;
        u.Ttl = def.Duration + Mods.SummonDurationAdd;
        Emit(BattleEventType.UnitSpawned, u.Id, u.Pos.X, u.Pos.Y);
      }
    }

    powerupCd[idx] = PowerupCooldownFor(def);
    powerupsCast++;
    // The event carries the level slot index, not the powerup id.
    Emit(BattleEventType.PowerupCast, idx, pos.X, pos.Y, def.Radius);
    return true;
  }

  /// <summary>Queue one meteor: fixed 0.75 s fall, crater damage over a ring.</summary>
  private void LaunchMeteor(Vec2 target, float damage, float splash, float delay, ProjectileKind kind)
  {
    // A meteor starts 320 pixels left of and 1150 above its target and reaches it 0.75 s after its
    // delay. Its splash hits air units too.
    var p = RentProjectile(kind, "meteor", target + new Vec2(-320f, -1150f));
    p.TargetPos = target;
    p.FlightTime = 0.75f;
    p.Elapsed = delay;
    p.Damage = damage;
    p.DamageType = DamageType.Blast;
    p.Splash = splash;
    p.SplashHitsAir = true;
    if (Mods.MeteorBurningGround)
    {
      p.GroundBurnDps = 30f;
      p.GroundBurnDuration = 3f;
    }
  }

  // ---- Consumables, powerups, heroes -----------------------------------------

  public bool CanUseConsumable(string id) =>
    Accepting && ConsumableCount(id) > 0 &&
    Catalog.Consumables.FirstOrDefault(c => c.Id == id) is { } d &&
    (d.Kind != ConsumableKind.WarChest || WaveNumber == 0);

  public bool UseConsumable(string id, Vec2 pos)
  {
    // This allows use only while the battle runs, only with stock left, and a War Chest only
    // before the first wave.
    if (!CanUseConsumable(id))
      return false;
    var def = Catalog.Consumable(id);

    switch (def.Kind)
    {
      // Bosses take a share of their max HP instead of the flat damage. Pure damage skips
      // resistances.
      case ConsumableKind.Cataclysm:
        foreach (var e in Enemies)
          if (e.Alive)
            DamageEnemy(e, e.Def.Boss ? e.MaxHp * def.BossMaxHpFraction : def.Damage,
              DamageType.Pure);
        Emit(BattleEventType.Cataclysm, 0, 0f, 0f);
        break;

      // Bosses freeze for half the duration. Taking the max keeps any longer freeze already
      // running.
      case ConsumableKind.DeepFreeze:
        foreach (var e in Enemies)
          if (e.Alive)
            e.FreezeTime = MathF.Max(e.FreezeTime,
              def.Duration * (e.Def.Boss ? 0.5f : 1f));
        Emit(BattleEventType.FreezeAll, 0, 0f, 0f, def.Duration);
        break;

      case ConsumableKind.BlastCharge:
      case ConsumableKind.FrostCharge:
      {
        // One charge dropped from above onto the tapped point.
        var p = RentProjectile(ProjectileKind.Charge, def.Id, pos + new Vec2(0f, -900f));
        p.TargetPos = pos;
        // A charge falls straight down 900 pixels in 0.5 s. A frost charge's FreezeDuration
        // reaches every enemy in the splash through ApplyEffects.
        p.FlightTime = 0.5f;
        p.Damage = def.Damage;
        p.DamageType = def.Kind == ConsumableKind.BlastCharge ? DamageType.Blast : DamageType.Frost;
        p.Splash = def.Radius;
        p.SplashHitsAir = true;
        p.FreezeDuration = def.Kind == ConsumableKind.FrostCharge ? def.Duration : 0f;
        Emit(BattleEventType.ProjectileFired, p.Id, p.Pos.X, p.Pos.Y);
        break;
      }

      case ConsumableKind.ExtraHearts:
        Lives += def.Lives;
        Emit(BattleEventType.LivesGained, 0, 0f, 0f, def.Lives);
        break;

      case ConsumableKind.WarChest:
        Gold += def.Gold;
        Emit(BattleEventType.GoldGained, 0, 0f, 0f, def.Gold);
        break;
    }

    // One is spent only after the effect. The use record starts at one on the first use.
    consumables[id] = ConsumableCount(id) - 1;
    consumablesUsed[id] = consumablesUsed.TryGetValue(id, out int n) ? n + 1 : 1;
    // The event carries the consumable's index in the catalog list, or -1 if it is absent.
    Emit(BattleEventType.ConsumableUsed, IndexOfConsumable(id), pos.X, pos.Y, def.Radius);
    return true;
  }

  private int IndexOfConsumable(string id)
  {
    for (int i = 0; i < Catalog.Consumables.Count; i++)
      if (Catalog.Consumables[i].Id == id) return i;
    return -1;
  }

  /// <summary>Push a troop tower's resolved stats into one of its soldiers.</summary>
  private void ApplySoldierStats(Unit u, Tower tower, bool fullHeal)
  {
    // tier supplies raw speed and whether ranged shots hit air. stats supplies values after troop
    // modifiers. A dead soldier stays at zero Hp even with fullHeal, until Respawn restores it.
    var tier = tower.TierDef;
    var stats = StatsOf(tower.Def, tower.Tier);
    u.MaxHp = stats.SoldierHp;
    if (fullHeal && !u.Dead) u.Hp = u.MaxHp;
    u.Damage = stats.SoldierDamage;
    u.Interval = stats.SoldierInterval;
    u.Armor = stats.SoldierArmor;
    u.Speed = tier.SoldierSpeed;
    u.RangedDamage = stats.ArrowDamage;
    u.RangedRange = stats.ArrowRange;
    u.RangedInterval = stats.ArrowInterval;
    u.RangedHitsAir = tier.SoldierRangedDamage > 0f;
    u.RespawnTime = stats.Respawn;
  }
}
