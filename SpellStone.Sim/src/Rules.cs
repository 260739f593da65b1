/*
 * Fixed constants shared across the simulation: tick timing, a gameplay rectangle centred on a
 * larger canvas, combat distances, economy ratios, progression limits, and the star rating from
 * lives left.
 */
namespace SpellStone.Sim;

public static class Rules
{
    public const int TicksPerSecond = 60;
    /// <summary>
    /// Each tick advances time by 1/60 of a second, about 0.0167 seconds.
    /// </summary>
    public const float TickDt = 1f / TicksPerSecond;
    public const float CanvasWidth = 3328f;
    public const float CanvasHeight = 1920f;
    public const float GameplayWidth = 2560f;
    public const float GameplayHeight = 1440f;
    /// <summary>
    /// (3328 - 2560) / 2 gives 384, which centres the gameplay area horizontally on the canvas.
    /// </summary>
    public const float GameplayLeft = (CanvasWidth - GameplayWidth) / 2f;
    public const float GameplayTop = (CanvasHeight - GameplayHeight) / 2f;              // 240
    /// <summary>
    /// All four edges are inclusive, so a point exactly on the border counts as inside.
    /// </summary>
    public static bool GameplayRectContains(float x, float y) =>
        x >= GameplayLeft && x <= GameplayLeft + GameplayWidth && y >= GameplayTop && y <= GameplayTop + GameplayHeight;
    public const float MinBuildSpotSpacing = 200f;
    public const float LaneOffset = 26f;

    public const float SellRefund = 0.6f;
    public const float ThawShare = 0.2f;
    public const float ChillImmunity = 8f;

    public const float RallyMaxDistance = 320f;
    public const float SoldierEngageRadius = 150f;
    public const float MeleeReach = 46f;
    public const float FlyingTargetHeight = 70f;

    public const float CallEarlyGoldPerSecond = 2f;

    public const int UpgradeRanks = 5;
    public const int HeroAttributeRanks = 5;
    public const int HeroMaxLevel = 10;
    public const int TrainingPointsPerLevel = 2;

    public const int StartingLives = 20;

    /// <summary>
    /// 18 or more lives give 3 stars, 10 to 17 give 2, and anything below 10, including zero or a
    /// negative count, gives 1.
    /// </summary>
    public static int StarsFor(int livesLeft) => livesLeft >= 18 ? 3 : livesLeft >= 10 ? 2 : 1;
}
