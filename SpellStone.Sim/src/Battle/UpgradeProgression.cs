using SpellStone.Sim.Data;

namespace SpellStone.Sim.Battle;

/// <summary>The upgrade points a battle hands out, a function of how many stars the
/// battle was won with and of how many maps have been completed.</summary>
public static class UpgradeProgression
{
    /// <summary>Every point every tree sells.</summary>
    public static int PointLimit(DataCatalog catalog) =>
        catalog.UpgradeLines.Sum(line => line.Costs.Sum());

    /// <summary>The most points that can be awarded in all after
    /// <paramref name="completedMaps"/> maps. The first half of the maps are worth
    /// three points apiece, capped at the limit; the second half shares what is left
    /// of the limit evenly, so the last map reaches it.</summary>
    public static int PointBudget(DataCatalog catalog, int completedMaps)
    {
        var maps = catalog.Levels.Count;
        // Rounds up, so an odd map count puts the extra map in the opening half.
        var opening = (maps + 1) / 2;
        // Out-of-range counts are treated as 0 or as every map.
        var depth = Math.Clamp(completedMaps, 0, maps);
        var limit = PointLimit(catalog);
        var opened = Math.Min(limit, opening * 3);
        // Example with 10 maps and a limit of 40: opening is 5 and opened is 15. Depth 4 gives 12,
        // depth 7 gives 15 + 25·2/5 = 25, and depth 10 gives 40. The integer division rounds down
        // on intermediate maps. This branch only runs when depth > opening, which implies maps >
        // opening, so the divisor is never zero. With no levels, depth is 0 and the first branch
        // returns 0.
        return depth <= opening
            ? Math.Min(limit, depth * 3)
            : opened + (limit - opened) * (depth - opening) / (maps - opening);
    }

    /// <summary>The points one win awards: its stars (none when negative), capped at
    /// the budget for <paramref name="completedMaps"/>.</summary>
    public static int PointsEarned(DataCatalog catalog, int stars, int completedMaps) =>
        Math.Min(Math.Max(0, stars), PointBudget(catalog, completedMaps));
}
