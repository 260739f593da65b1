/*
 * Holds what a battle takes from outside it and turns that into numbers. BattleLoadout carries the
 * difficulty, hero, seed, consumables and two six-slot rank arrays, read by enum value through
 * Rank and Training. Modifiers.From maps those ranks onto flat multipliers and additive bonuses.
 * Each upgrade line has cumulative thresholds, so a rank unlocks its own effect and keeps all
 * lower ones. Hero training ranks go through HeroTraining's linear formulas, which also give the
 * stat value a hero reaches at a rank.
 */
using SpellStone.Sim.Data;

namespace SpellStone.Sim.Battle;

/// <summary>Everything a battle needs from the meta layer.</summary>
public sealed class BattleLoadout
{
    public Difficulty Difficulty { get; init; } = Difficulty.Normal;
    public string? HeroId { get; init; }
    /// <summary>
    /// Indexes by the enum's integer value, so the slot order follows UpgradeLine; an array with
    /// fewer slots than the enum has throws IndexOutOfRangeException.
    /// </summary>
    public int Rank(UpgradeLine line) => UpgradeRanks[(int)line];
    public int[] UpgradeRanks { get; init; } = new int[6];
    public int Training(HeroAttribute attr) => HeroTraining[(int)attr];
    public int[] HeroTraining { get; init; } = new int[6];
    public Dictionary<string, int> Consumables { get; init; } = new();
    public ulong Seed { get; init; } = 1;
}

/// <summary>The flat battle-side effects of every upgrade line at its current rank.</summary>
public sealed class Modifiers
{
    /// <summary>
    /// Multipliers start at 1 and the additive bonuses, chances and flags start at 0 or false, so a
    /// fresh instance changes nothing.
    /// </summary>
    public float RangedRange = 1;
    public float ArrowPierce;
    /// <summary>
    /// Multiplies the time between shots; rank 3 sets 1/1.15, about 0.87, which gives 15% more
    /// shots per second.
    /// </summary>
    public float RangedInterval = 1;
    public float RangedCritChance;
    public bool RangedVolley;
    public float TroopHp = 1;
    public float TroopArmorAdd;
    public float TroopRespawn = 1;
    public float TroopDamage = 1;
    public float RallyRange = 1;
    public float IdleHeal = 1;
    public float MageDamage = 1;
    public float FrostSlowDurationAdd;
    public float BurnDps = 1;
    public int StormChainsAdd;
    public float MageCost = 1;
    public float MageDoubleCast;
    public float ArtillerySplash = 1;
    public float ArtilleryDamage = 1;
    public float RubbleSlow;
    public float ArtilleryRange = 1;
    public float ArtilleryStunChance;
    /// <summary>
    /// Added to the meteor cooldown; rank 1 sets -10.
    /// </summary>
    public float MeteorCooldownAdd;
    public float MeteorDamage = 1;
    public int MeteorCountAdd;
    public bool MeteorBurningGround;
    public bool MeteorGiant;
    public float SummonHp = 1;
    public float SummonCooldownAdd;
    public float SummonDurationAdd;
    public float SummonArmorAdd;
    public int SummonCountAdd;
    /// <summary>The hero's permanent training.</summary>
    public float HeroDamage = 1;
    public float HeroArmorAdd;
    public float HeroHp = 1;
    public float HeroSpeed = 1;
    public float HeroRange = 1;
    public float HeroSpecialPower = 1;
    public float HeroSpecialCooldown = 1;

    /// <summary>
    /// Builds a fresh instance on each call. Ranks above 5 act like 5, and ranks of 0 or below
    /// leave the defaults. Ranged rank 3, for example, gives range 1.10, pierce 0.15 and interval
    /// 1/1.15, but no crit and no volley.
    /// </summary>
    public static Modifiers From(BattleLoadout loadout)
    {
        var m = new Modifiers();
        var ranged = loadout.Rank(UpgradeLine.Ranged);
        if (ranged >= 1) m.RangedRange = 1.10f;
        if (ranged >= 2) m.ArrowPierce = 0.15f;
        if (ranged >= 3) m.RangedInterval = 1f / 1.15f;
        if (ranged >= 4) m.RangedCritChance = 0.10f;
        if (ranged >= 5) m.RangedVolley = true;

        var troops = loadout.Rank(UpgradeLine.Troops);
        if (troops >= 1) m.TroopHp = 1.15f;
        if (troops >= 2) m.TroopArmorAdd = 0.15f;
        if (troops >= 3) m.TroopRespawn = 0.7f;
        if (troops >= 4) m.TroopDamage = 1.20f;
        // The last troop rank sets two fields at once, rally range and idle healing.
        if (troops >= 5) { m.RallyRange = 1.5f; m.IdleHeal = 2f; }

        var mage = loadout.Rank(UpgradeLine.Mage);
        if (mage >= 1) m.MageDamage = 1.10f;
        // Mage rank 2 raises both the frost slow duration and burn damage.
        if (mage >= 2) { m.FrostSlowDurationAdd = 1f; m.BurnDps = 1.25f; }
        if (mage >= 3) m.StormChainsAdd = 1;
        if (mage >= 4) m.MageCost = 0.90f;
        if (mage >= 5) m.MageDoubleCast = 0.15f;

        var artillery = loadout.Rank(UpgradeLine.Artillery);
        if (artillery >= 1) m.ArtillerySplash = 1.15f;
        if (artillery >= 2) m.ArtilleryDamage = 1.10f;
        if (artillery >= 3) m.RubbleSlow = 0.2f;
        if (artillery >= 4) m.ArtilleryRange = 1.10f;
        if (artillery >= 5) m.ArtilleryStunChance = 0.20f;

        var meteor = loadout.Rank(UpgradeLine.Meteor);
        if (meteor >= 1) m.MeteorCooldownAdd = -10f;
        if (meteor >= 2) m.MeteorCountAdd = 1;
        if (meteor >= 3) m.MeteorBurningGround = true;
        if (meteor >= 4) m.MeteorDamage = 1.25f;
        if (meteor >= 5) m.MeteorGiant = true;

        var summon = loadout.Rank(UpgradeLine.CallToArms);
        if (summon >= 1) m.SummonHp = 1.30f;
        if (summon >= 2) m.SummonCooldownAdd = -3f;
        if (summon >= 3) m.SummonDurationAdd = 5f;
        if (summon >= 4) m.SummonArmorAdd = 0.30f;
        if (summon >= 5) m.SummonCountAdd = 1;

        // Hero fields come from training ranks rather than upgrade lines. The Special rank feeds
        // both power and cooldown, so Special rank 4 gives power 1.6 and cooldown 0.8.
        m.HeroDamage = HeroTraining.Damage(loadout.Training(HeroAttribute.Attack));
        m.HeroArmorAdd = HeroTraining.ArmorAdd(loadout.Training(HeroAttribute.Defense));
        m.HeroHp = HeroTraining.Hp(loadout.Training(HeroAttribute.Hp));
        m.HeroSpeed = HeroTraining.Speed(loadout.Training(HeroAttribute.Speed));
        m.HeroRange = HeroTraining.Range(loadout.Training(HeroAttribute.Range));
        m.HeroSpecialPower = HeroTraining.SpecialPower(loadout.Training(HeroAttribute.Special));
        m.HeroSpecialCooldown = HeroTraining.SpecialCooldown(loadout.Training(HeroAttribute.Special));
        return m;
    }
}

/// <summary>How the hero's permanent training ranks scale each stat.</summary>
public static class HeroTraining
{
    /// <summary>Armour cap below 100%, so nothing is immortal.</summary>
    public const float MaxArmor = 0.85f;
    /// <summary>Engaging range shown for melee heroes.</summary>
    public const float MeleeEngage = 180;

    /// <summary>
    /// Every formula is linear in the rank: at rank 5, Damage gives 1.4, Hp gives 1.5, Speed gives
    /// 1.3 and SpecialCooldown gives 0.75.
    /// </summary>
    public static float Damage(int rank) => 1f + 0.08f * rank;
    public static float ArmorAdd(int rank) => 0.05f * rank;
    public static float Hp(int rank) => 1f + 0.10f * rank;
    public static float Speed(int rank) => 1f + 0.06f * rank;
    public static float Range(int rank) => 1f + 0.06f * rank;            // engaging distance for melee, shots for ranged
    public static float SpecialPower(int rank) => 1f + 0.15f * rank;
    public static float SpecialCooldown(int rank) => 1f - 0.05f * rank;

    /// <summary>The stat value at a training rank (range as engaging distance for melee).</summary>
    public static float Value(HeroDef hero, HeroAttribute attr, int rank) => attr switch
    {
        HeroAttribute.Attack => hero.Damage / hero.Interval * Damage(rank),
        HeroAttribute.Defense => MathF.Min(MaxArmor, hero.Armor + ArmorAdd(rank)),
        HeroAttribute.Hp => hero.Hp * Hp(rank),
        HeroAttribute.Speed => hero.Speed * Speed(rank),
        HeroAttribute.Range => (hero.Ranged ? hero.Range : MeleeEngage) * Range(rank),
        _ => SpecialPower(rank),
    };
}
