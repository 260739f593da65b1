namespace SpellStone.Sim.Battle;

/// <summary>The full picture of one tower's stats right now.</summary>
public readonly record struct TowerStats(
    float Damage, float Interval, float Range, float Splash,
    float Slow, float SlowSeconds, float BurnDps, float BurnSeconds, int Chains,
    float SoldierHp, float SoldierDamage, float SoldierArmor, float Respawn, int SoldierCount, float SoldierInterval,
    float ArrowDamage, float ArrowRange, float ArrowInterval);
