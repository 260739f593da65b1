using System.Collections.Generic;
using System.Linq;
using SpellStone.Sim.Data;

namespace SpellStone.Meta;

/// <summary>The achievement rules: the Guardian, paid in gems once every mission is won, and
/// the Perfect Guardian, which also needs three stars on every level.</summary>
public static class Achievements
{
    /// <summary>The gems the Guardian pays.</summary>
    public const int GuardianGems = 1000;

    /// <summary>
    /// Any kind other than Guardian maps to the Perfect Guardian strings, and the same fallback
    /// applies in Title and Gems.
    /// </summary>
    public static string Id(AchievementKind kind) => kind switch
    {
        AchievementKind.Guardian => "guardian",
        _ => "perfect-guardian"
    };

    public static string Title(AchievementKind kind) => kind switch
    {
        AchievementKind.Guardian => "Guardian of the Realm",
        _ => "Perfect Guardian"
    };

    public static int Gems(AchievementKind kind) => kind switch
    {
        AchievementKind.Guardian => GuardianGems,
        _ => 0
    };

    /// <summary>
    /// Earned and seen states are stored as separate prefixed strings in Flags; changing Id or
    /// these prefixes would orphan flags in existing saves.
    /// </summary>
    static string EarnedFlag(AchievementKind kind) => "achievement:" + Id(kind);
    static string SeenFlag(AchievementKind kind) => "achievement-seen:" + Id(kind);

    public static bool IsEarned(Profile profile, AchievementKind kind) =>
        profile.Flags.Contains(EarnedFlag(kind));

    /// <summary>The rank the profile wears: the Perfect Guardian or the Guardian, null before
    /// either of them.</summary>
    public static AchievementKind? Highest(Profile profile) =>
        IsEarned(profile, AchievementKind.PerfectGuardian) ? AchievementKind.PerfectGuardian :
        IsEarned(profile, AchievementKind.Guardian) ? AchievementKind.Guardian : null;

    /// <summary>Earned but not yet acknowledged.</summary>
    public static IEnumerable<AchievementKind> Pending(Profile profile) =>
        Enum.GetValues<AchievementKind>()
            .Where(kind => IsEarned(profile, kind) && !profile.Flags.Contains(SeenFlag(kind)));

    public static void Acknowledge(Profile profile, AchievementKind kind)
    {
        // An achievement not yet earned cannot be marked seen, so Pending only ever lists earned
        // ones.
        if (IsEarned(profile, kind)) profile.Flags.Add(SeenFlag(kind));
    }

    /// <summary>Missions the campaign offers: one per level, two more where Heroic and
    /// Onslaught are available.</summary>
    public static int MissionCount(DataCatalog catalog) =>
        catalog.Levels.Count + 2 * catalog.Levels.Count(Missions.HasChallenges);

    /// <summary>Missions won at least once.</summary>
    public static int MissionsWon(Profile profile, DataCatalog catalog) =>
        catalog.Levels.Sum(level => (profile.Level(level.Index).Completed ? 1 : 0) +
            (Missions.HasChallenges(level)
                ? (profile.Level(level.Index).HeroicWon ? 1 : 0) +
                  (profile.Level(level.Index).OnslaughtWon ? 1 : 0)
                : 0));

    /// <summary>Declares the achievements newly earned once every mission is won, paying each
    /// one's gems; the Perfect Guardian also needs three stars on every level.</summary>
    public static IReadOnlyList<AchievementKind> AwardEligible(
        Profile profile, DataCatalog catalog)
    {
        // An empty catalog awards nothing; otherwise every level must be completed, and levels
        // with challenges must also have Heroic and Onslaught won.
        if (catalog.Levels.Count == 0 ||
            catalog.Levels.Any(level => !profile.Level(level.Index).Completed ||
                Missions.HasChallenges(level) &&
                (!profile.Level(level.Index).HeroicWon ||
                 !profile.Level(level.Index).OnslaughtWon)))
            return Array.Empty<AchievementKind>();

        var declared = new List<AchievementKind>();
        foreach (var kind in Enum.GetValues<AchievementKind>())
        {
            // Perfect Guardian additionally needs three stars everywhere; the Guardian is still
            // declared in the same pass if missing.
            if (kind == AchievementKind.PerfectGuardian &&
                catalog.Levels.Any(level => profile.Level(level.Index).Stars < 3)) continue;
            // HashSet.Add returning false means the earned flag already existed, which keeps gems
            // from being paid twice on repeat calls.
            if (!profile.Flags.Add(EarnedFlag(kind))) continue; // already declared
            // Gems are paid only in the same pass that adds the flag, e.g. Guardian adds 1000,
            // Perfect Guardian adds 0.
            profile.Gems += Gems(kind);
            declared.Add(kind);
        }
        return declared;
    }
}

/// <summary>Access policy for specific platforms.</summary>
public static class GameAccess
{
    /// <summary>Levels a restricted (iOS) copy may play.</summary>
    public const int FreeLevels = 4;

    /// <summary>
    /// Level is 1-based and must be within levelCount. On iOS without the full game, only levels 1
    /// to 4 in the default mission are allowed, e.g. level 3 Heroic is refused.
    /// </summary>
    public static bool CanPlay(bool isIos, bool ownsFullGame, int level,
        int levelCount, Mission mission = Mission.Campaign) =>
        level >= 1 && level <= levelCount &&
        (!isIos || ownsFullGame || level <= FreeLevels && mission == Mission.Campaign);
}
