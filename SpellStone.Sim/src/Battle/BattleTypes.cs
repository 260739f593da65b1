using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Sim.Battle;

public enum BattleState { Running, Won, Lost }

/// <summary>A single foe on the field.</summary>
public sealed class Enemy
{
    public int Id;
    public EnemyDef Def = null!;

    /// <summary>
    /// One slot per DamageType, indexed by the enum's value, so adding a damage type grows every
    /// foe's table.
    /// </summary>
    public readonly float[] Resist = new float[Enum.GetValues<DamageType>().Length];

    /// <summary>World tick on which a blade already tried this foe.</summary>
    public long SlashedTick = -1L;
    public int PathIndex;
    public float LaneOffset;
    public float Dist;          // along the path
    public float PathLength;
    public Vec2 Pos;
    public Vec2 PrevPos;
    public float Hp, MaxHp, Speed;
    public float Damage;
    public float SlowFactor, SlowTime;
    public float BurnDps, BurnTime;
    public float StunTime, FreezeTime;
    public float AttackCd, StompCd, HealCd, SummonCd, HexCd;
    public bool VaporizeNext;
    public float BreakthroughTime;
    public int Phase;
    public Unit? BlockedBy;
    public bool Alive;

    public bool Flying => Def.Flying;
    /// <summary>
    /// Path left to cover, e.g. PathLength 100 and Dist 70 leaves 30.
    /// </summary>
    public float Remaining => PathLength - Dist;
    /// <summary>
    /// Either a stun or a freeze alone is enough to disable the foe.
    /// </summary>
    public bool Disabled => StunTime > 0f || FreezeTime > 0f;
    /// <summary>
    /// A breakthrough makes any foe unblockable for its duration, even if its definition allows
    /// blocking.
    /// </summary>
    public bool Unblockable => Def.Unblockable || BreakthroughTime > 0f;
}

public enum UnitKind { Soldier, Summon, Hero }

/// <summary>A soldier, a summon, or the hero.</summary>
public sealed class Unit
{
    public int Id;
    public UnitKind Kind;
    public Tower? Owner;
    public int Squad;
    public int Slot;
    public string Visual = "";

    public DamageType DamageType = DamageType.Melee;
    /// <summary>Foes this body can hold at once.</summary>
    public int BlockCount = 1;
    /// <summary>Which way the body currently faces (-1 left, 1 right).</summary>
    public int FacingSign = 1;

    public Vec2 Pos;
    public Vec2 PrevPos;
    public Vec2 Home;

    public float Hp, MaxHp;
    public float Damage, Interval;
    public float Armor;
    public float Speed;
    public float RangedDamage, RangedRange, RangedInterval;
    public bool RangedHitsAir;
    public float AttackCd, RangedCd;
    public float StunTime;
    public float IdleTime;

    public bool Dead;
    public float RespawnTimer;
    public float RespawnTime;

    public float Ttl;                   // summon timeout (<=0 means no timeout)
    public Enemy? Target;

    // hero
    public HeroDef? Hero;
    public bool Moving;
    public Vec2 MoveTarget;
    public float SpecialCd;
    public float SpecialCooldown;
    public float BulwarkTime;
    public float DamageReduction;
    public float LeapTime, LeapDuration;
    public Vec2 LeapFrom, LeapTo;
    public float Splash;
    public bool Ranged;
    public bool Active;

    /// <summary>
    /// LeapTime is not checked here: any positive LeapDuration counts as a leap in progress.
    /// </summary>
    public bool Leaping => LeapDuration > 0f;
}

/// <summary>An owned tower instance. Definition is immutable.</summary>
public sealed class Tower
{
    public int Id;
    public int Spot;
    public TowerDef Def = null!;
    public Vec2 Pos;
    public int Tier;
    public int Spent;
    public float Cooldown;
    public readonly List<Unit> Soldiers = new(3);

    public bool Frozen;
    public float FrozenTime;
    public float FreezeFor;
    /// <summary>Chill time remaining.</summary>
    public float ChillTime;
    /// <summary>Duration of the chill in progress, fixed when it began, 0 when none is.</summary>
    public float ChillTotal;
    /// <summary>Taps counted so far against the chill in progress.</summary>
    public int ChillTaps;
    /// <summary>Taps needed to clear the chill.</summary>
    public int ChillTapsNeeded;
    public float ChillImmune;   // chill immunity remaining

    public Vec2 Rally;          // troop towers: where the squad stands
    public Vec2 AimPos;         // latest aim point, for the arrow visual
    public int ShotCount;       // shots fired since the last reset

    /// <summary>
    /// Tier must be a valid index into Def.Tiers, or this throws.
    /// </summary>
    public TowerTierDef TierDef => Def.Tiers[Tier];
    /// <summary>
    /// Only the remaining time decides this; ChillTotal and the tap counts are not checked.
    /// </summary>
    public bool Chilling => ChillTime > 0f;
}

public enum ProjectileKind { Arrow, Bolt, Shell, Meteor, GiantMeteor, Charge, HeroArrow, HeroBolt, ThrownSpear }

/// <summary>A projectile in flight.</summary>
public sealed class Projectile
{
    public int Id;
    public ProjectileKind Kind;
    public string Visual = "";

    public Vec2 Pos, PrevPos, Start, TargetPos;
    public Enemy? Target;
    public int TargetId;
    public bool Homing;

    public float Speed;
    public float FlightTime;
    public float Elapsed;
    public float ArcHeight;

    public float Damage;
    public DamageType DamageType;
    public float Splash;
    public bool SplashHitsAir;
    public float SlowFactor, SlowDuration;
    public float BurnDps, BurnDuration;
    public float StunChance, StunDuration;
    public float FreezeDuration;
    public bool Crit;

    public float GroundBurnDps, GroundBurnDuration;

    public bool Active;

    /// <summary>
    /// A parabola over the flight fraction t, 4·h·t·(1−t), which peaks at ArcHeight halfway
    /// through. For ArcHeight 20: t=0.25 gives 15 and t=0.5 gives 20. Clamping keeps it at 0 before
    /// launch and after landing. A flat shot or a zero FlightTime returns 0 without dividing.
    /// </summary>
    public float Height => ArcHeight <= 0f || FlightTime <= 0f
        ? 0f
        : 4f * ArcHeight * Math.Clamp(Elapsed / FlightTime, 0f, 1f) * (1f - Math.Clamp(Elapsed / FlightTime, 0f, 1f));
}

public enum AreaKind { BurningGround, ArrowRain, FlamePillar, Frost, Sanctuary }

/// <summary>An area left on the ground: lingering damage (Burning Ground), a one-shot
/// volley (Arrow Rain), a hero special (Flame Pillar), a Frost slow field, or a
/// Sanctuary heal/slow field.</summary>
public sealed class AreaEffect
{
    public int Id;
    public AreaKind Kind;
    public Vec2 Pos;
    public float Radius;
    public float Dps;
    /// <summary>Sanctuary: flat heal per second while allies stand in the field.</summary>
    public float Heal;
    public DamageType DamageType;
    public bool HitsAir;
    public float Time;
    public float Duration;
    public float TickCd;
    public bool Active;
}

/// <summary>One observable thing that happened during a tick.</summary>
public enum BattleEventType
{
    EnemySpawned, EnemyHit, EnemyDied, EnemyLeaked, EnemyStomp, EnemyHealed,
    TowerBuilt, TowerUpgraded, TowerSold, RallyMoved, TowerFired,
    UnitSpawned, UnitDied, UnitRemoved, UnitAttack,
    ProjectileFired, ProjectileImpact, Lightning,
    HeroSpecial, HeroLanded, HeroRespawned,
    PowerupCast, ConsumableUsed, FreezeAll, Cataclysm,
    AreaStarted, AreaEnded,
    WaveStarted, WaveCalledEarly,
    GoldGained, LivesGained,
    Victory, Defeat, HeroSlash,
    EnemySummoned, TowerHexed,
    TowerChilled, TowerTapped, TowerUnchilled, TowerFrozen, TowerThawed,
    AssaultStageStarted, TowerVaporized
}

/// <summary>
/// Fields are shared across event types; which of Id2, X2/Y2, Value and Flag mean anything depends
/// on Type.
/// </summary>
public struct BattleEvent
{
    public BattleEventType Type;
    /// <summary>
    /// Id2 holds a second participant where an event has one.
    /// </summary>
    public int Id, Id2;
    public float X, Y, X2, Y2;
    public float Value;
    public DamageType DamageType;
    public bool Flag;
}
