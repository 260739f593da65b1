/*
 * Exercises the campaign layer on the shipped data: save slots on disk, new profiles, rewards,
 * challenge missions, upgrades, hero training, the shop, achievements, platform access, save
 * migration and settings. Play builds each BattleResult by hand and applies it through
 * Progression.ApplyBattleResult, so no battle is simulated. Each MetaJobTests instance gets its
 * own temporary folder, removed in Dispose, and SaveSlots reaches it through FileSaveStorage.
 * Profiles are compared by their serialized JSON.
 */
using System.Text.Json;
using SpellStone.Meta;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Data;

namespace SpellStone.Tests;

/// <summary>Battles handed to the Meta as the Game hands them: a finished result, applied.</summary>
internal static class Play
{
    /// <summary>
    /// Lives are picked to sit inside each star band: 19 for three stars, 12 for two, 4 for one.
    /// Seconds is fixed at 240.
    /// </summary>
    public static BattleResult Won(int stars) =>
        new() { Won = true, Stars = stars, LivesLeft = stars == 3 ? 19 : stars == 2 ? 12 : 4, Seconds = 240 };

    /// <summary>
    /// The win is credited to the profile's selected hero, and the mission defaults to Campaign.
    /// </summary>
    public static RewardSummary Clear(Profile profile, int map, int stars = 3, Mission mission = Mission.Campaign) =>
        Progression.ApplyBattleResult(profile, Shipped.Catalog, map, Won(stars), profile.SelectedHero, mission);

    public static Profile New(Difficulty difficulty = Difficulty.Normal) => Progression.NewProfile(Shipped.Catalog, difficulty);

    /// <summary>Every shipped map cleared with three stars.</summary>
    public static Profile Veteran()
    {
        var profile = New();
        // Clears every shipped map in index order with three stars each.
        foreach (var level in Shipped.Catalog.Levels) Clear(profile, level.Index);
        return profile;
    }
}

/// <summary>One test per job the Meta does on the shipped data.</summary>
public class MetaJobTests : IDisposable
{
    private static readonly DataCatalog Catalog = Shipped.Catalog;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("spellstone-").FullName;
    public void Dispose() => Directory.Delete(folder, recursive: true);

    private SaveSlots Slots() => new(new FileSaveStorage(folder), Catalog);
    private string SlotFile(string name) => Path.Combine(folder, name);
    /// <summary>
    /// Serializing through MetaJsonContext lets two profiles be compared by their full JSON text.
    /// </summary>
    private static string Json(Profile profile) => JsonSerializer.Serialize(profile, MetaJsonContext.Default.Profile);

    [Fact]
    public void ASlotIsSavedReopenedSummarizedAndDeleted()
    {
        var slots = Slots();
        // An empty slot has no summary.
        Assert.Null(slots.Summary(1));
        var profile = Play.New(Difficulty.Expert);
        Play.Clear(profile, 1);
        Assert.True(slots.Save(1, profile));
        // Saving twice leaves a backup of the earlier save next to the current file.
        Assert.True(slots.Save(1, profile));

        var (state, loaded) = slots.Open(1);
        Assert.Equal(SlotState.Ok, state);
        Assert.Equal(Json(profile), Json(loaded!));
        // 3 * Catalog.Levels.Count is the most stars the shipped maps can give.
        Assert.Equal(new SlotSummary(1, Difficulty.Expert, 1, 3, 3 * Catalog.Levels.Count, profile.Gems, "brannoc",
            profile.LastPlayedUtc, profile.PlaySeconds), slots.Summary(1));

        slots.Delete(1);
        Assert.Null(slots.Summary(1));
        // Delete removes both the slot file and its backup.
        Assert.Empty(Directory.GetFiles(folder));   // the backup went with it
    }

    [Fact]
    public void ADamagedSlotIsRecoveredFromItsBackupWithItsBytesSetAside()
    {
        var slots = Slots();
        var profile = Play.New();
        Assert.True(slots.Save(0, profile));
        Play.Clear(profile, 1);
        Assert.True(slots.Save(0, profile));   // the first save becomes the backup
        const string damaged = "{ \"gems\": 12, \"levels\": ";
        // Slot index 0 is stored as slot1.json. The truncated JSON written here cannot be parsed.
        File.WriteAllText(SlotFile("slot1.json"), damaged);

        // Open falls back to the backup, which was written before map 1 was cleared.
        var (state, recovered) = slots.Open(0);
        Assert.Equal(SlotState.Recovered, state);
        Assert.False(recovered!.Level(1).Completed);
        // The damaged bytes are kept unchanged in a file named slot1.damaged-*.json.
        Assert.Equal(damaged, File.ReadAllText(Directory.GetFiles(folder, "slot1.damaged-*.json").Single()));
        Assert.Equal(SlotState.Ok, slots.Open(0).State);   // the backup now stands as the current file
    }

    [Fact]
    public void AFileFromANewerVersionIsNeverOverwritten()
    {
        // Version 3 is above the version this profile code writes, which the migration test shows
        // to be 2.
        const string newer = "{ \"version\": 3, \"gems\": 7 }";
        File.WriteAllText(SlotFile("slot1.json"), newer);
        var slots = Slots();

        // Open refuses such a file and returns no profile.
        Assert.Equal((SlotState.Newer, (Profile?)null), slots.Open(0));
        Assert.Equal(SlotState.Newer, slots.Summary(0)!.State);
        Assert.False(slots.Save(0, Play.New()));
        Assert.Equal(newer, File.ReadAllText(SlotFile("slot1.json")));
        Assert.Single(Directory.GetFiles(folder));   // no backup, nothing set aside
    }

    [Fact]
    public void ANewProfileStartsWithTheFreeHeroAndTheOpeningGift()
    {
        var profile = Play.New(Difficulty.Casual);
        // A new profile starts at the current version with no gems.
        Assert.Equal((Profile.CurrentVersion, Difficulty.Casual, 0), (profile.Version, profile.Difficulty, profile.Gems));
        Assert.Equal(new[] { "brannoc" }, profile.Heroes.Keys);
        Assert.Equal(1, Progression.NextLevel(profile, Catalog));

        var loadout = Progression.Loadout(profile, Catalog, seed: 1);
        Assert.Equal("brannoc", loadout.HeroId);
        // The loadout's consumables are exactly Progression.StartingGift.
        Assert.Equal(Progression.StartingGift.OrderBy(kv => kv.Key), loadout.Consumables.OrderBy(kv => kv.Key));
    }

    [Fact]
    public void AWonBattlePaysStarsGemsAndXpAndOpensTheNextMap()
    {
        var profile = Play.New();
        // A first three-star win on map 1 that used one war chest and saw goblins.
        var reward = Progression.ApplyBattleResult(profile, Catalog, 1, new BattleResult
        {
            Won = true, LivesLeft = 19, Stars = 3, Seconds = 300,
            ConsumablesUsed = { ["war_chest"] = 1 }, EnemiesSeen = { "goblin" },
        }, "brannoc");

        Assert.True(reward.FirstClear);
        // Gems are 10 + 15 + 20 = 45, and the profile had none before.
        Assert.Equal((3, 3, 10 + 15 + 20), (reward.Stars, reward.NewStars, reward.Gems));
        Assert.Equal(45, profile.Gems);
        // Hero XP is 80 + 20 + 30 = 130, which takes brannoc from level 1 to level 2.
        Assert.Equal(80 + 20 + 30, profile.Hero("brannoc").Xp);
        Assert.Equal((1, 2), (reward.HeroLevelBefore, reward.HeroLevelAfter));
        Assert.Equal(new[] { "sela" }, reward.HeroesUnlocked);
        Assert.Contains("sela", profile.NewHeroes);
        Assert.Equal(new[] { "enemy:goblin" }, reward.NewEncyclopediaEntries);
        // Three new stars give three upgrade points.
        Assert.Equal(3, reward.NewUpgradePoints);
        // The war chest used from the starting gift is taken out of the profile.
        Assert.Equal(0, Progression.Owned(profile, "war_chest"));
        Assert.Equal((1, 1), (profile.Record.Battles, profile.Record.Victories));

        Assert.Equal(2, Progression.NextLevel(profile, Catalog));
        Assert.Equal(2, profile.PendingReveal);
        // Map 2 waits to be revealed and its pin reads Locked; map 3 stays Hidden.
        Assert.Equal(new[] { PinState.Completed, PinState.Locked, PinState.Hidden },
            new[] { 1, 2, 3 }.Select(map => Progression.Pin(profile, Catalog, map)));
    }

    [Fact]
    public void HeroicThenOnslaughtOpenOnAPerfectMapAndAreWon()
    {
        var profile = Play.New();
        for (int map = 1; map <= 4; map++) Play.Clear(profile, map);
        // Three-star clears of maps 1 to 4 make Heroic the next mission on map 4. Onslaught stays
        // closed until Heroic is won.
        Assert.Equal(Mission.Heroic, Progression.NextMission(profile, Catalog, 4));
        Assert.False(Progression.IsMissionOpen(profile, Catalog, 4, Mission.Onslaught));

        var heroic = Play.Clear(profile, 4, mission: Mission.Heroic);
        Assert.True(heroic.MissionFirstWin);
        Assert.Equal(Mission.Onslaught, Progression.NextMission(profile, Catalog, 4));

        // The Onslaught win pays 40 gems.
        Assert.Equal(40, Play.Clear(profile, 4, mission: Mission.Onslaught).Gems);
        Assert.True(Progression.IsMissionWon(profile, 4, Mission.Onslaught));
        // With both challenges won, the next mission falls back to Campaign.
        Assert.Equal(Mission.Campaign, Progression.NextMission(profile, Catalog, 4));
    }

    [Fact]
    public void UpgradesAreBoughtWithStarsAndRespecced()
    {
        var profile = Play.New();
        Play.Clear(profile, 1);
        Assert.Equal(3, Progression.UpgradePointsAvailable(profile, Catalog));
        for (int rank = 1; rank <= 3; rank++) Assert.True(Progression.BuyUpgrade(profile, Catalog, UpgradeLine.Ranged));
        for (int rank = 1; rank <= 3; rank++) Assert.True(Progression.BuyUpgrade(profile, Catalog, UpgradeLine.Mage));
        // One point is left of three, so three ranks in each of two lines spent two points. Costs
        // of 0, 0 and 1 for the first three ranks give that.
        Assert.Equal(1, Progression.UpgradePointsAvailable(profile, Catalog));
        // UpgradeRanks gives one count per line in enum order, with Ranged first and Mage third.
        Assert.Equal(new[] { 3, 0, 3, 0, 0, 0 }, Progression.Loadout(profile, Catalog, seed: 1).UpgradeRanks);

        Progression.RespecUpgrades(profile);
        // A respec returns every spent point.
        Assert.Equal(3, Progression.UpgradePointsAvailable(profile, Catalog));
    }

    [Fact]
    public void AHeroIsSelectedTrainedAndReset()
    {
        var profile = Play.New();
        Assert.False(Progression.SelectHero(profile, Catalog, "sela"));   // she joins after map 1
        Play.Clear(profile, 1);
        Assert.True(Progression.SelectHero(profile, Catalog, "sela"));
        Play.Clear(profile, 2);   // 150 XP for the hero who fought: level 2, two points
        var sela = profile.Hero("sela");
        Assert.Equal(2, Progression.TrainingPointsAvailable(sela));

        Assert.True(Progression.Train(profile, "sela", HeroAttribute.Attack));
        Assert.True(Progression.Train(profile, "sela", HeroAttribute.Attack));
        // HeroTraining gives one count per attribute, with Attack first.
        Assert.Equal(new[] { 2, 0, 0, 0, 0, 0 }, Progression.Loadout(profile, Catalog, seed: 1).HeroTraining);
        Progression.ResetTraining(profile, "sela");
        // Resetting returns both training points.
        Assert.Equal(2, Progression.TrainingPointsAvailable(sela));
    }

    [Fact]
    public void AConsumableIsBoughtWithGemsAndRefusedWithout()
    {
        var cataclysm = Catalog.Consumable("cataclysm");
        // A new profile has no gems, so the purchase fails.
        Assert.False(Progression.Buy(Play.New(), cataclysm));

        var profile = Play.Veteran();   // 5 × 45 gems
        Assert.True(Progression.Buy(profile, cataclysm));
        Assert.Equal(5 * 45 - cataclysm.Price, profile.Gems);
        Assert.Equal(1, Progression.Owned(profile, "cataclysm"));
        Assert.False(Progression.Buy(profile, cataclysm));
    }

    [Fact]
    public void AchievementsAreAwardedOnceWithTheirGems()
    {
        var profile = Play.Veteran();
        Play.Clear(profile, 4, mission: Mission.Heroic);
        int gems = profile.Gems;

        var onslaught = Play.Clear(profile, 4, mission: Mission.Onslaught);
        // The Onslaught win also adds the Guardian achievement's gems, once.
        Assert.Equal(gems + onslaught.Gems + Achievements.GuardianGems, profile.Gems);
        Assert.Equal(new[] { AchievementKind.Guardian, AchievementKind.PerfectGuardian }, Achievements.Pending(profile));
        Assert.Equal(AchievementKind.PerfectGuardian, Achievements.Highest(profile));

        gems = profile.Gems;
        Assert.Empty(Achievements.AwardEligible(profile, Catalog));   // as every slot start calls it
        Assert.Equal(gems, profile.Gems);
        // Acknowledging one achievement removes only that one from the pending list.
        Achievements.Acknowledge(profile, AchievementKind.Guardian);
        Assert.Equal(new[] { AchievementKind.PerfectGuardian }, Achievements.Pending(profile));
    }

    [Fact]
    public void OnIosMapFiveAndTheChallengesNeedTheFullGameAndElsewhereEveryMapIsOpen()
    {
        int maps = Catalog.Levels.Count;
        // On iOS without the full game, map 4's campaign is open, but map 5 and the challenges are
        // not.
        Assert.True(GameAccess.CanPlay(isIos: true, ownsFullGame: false, 4, maps));
        Assert.False(GameAccess.CanPlay(isIos: true, ownsFullGame: false, 5, maps));
        Assert.False(GameAccess.CanPlay(isIos: true, ownsFullGame: false, 4, maps, Mission.Heroic));
        Assert.True(GameAccess.CanPlay(isIos: true, ownsFullGame: true, 5, maps, Mission.Heroic));
        // Off iOS, every map and mission is open without the full game.
        Assert.True(GameAccess.CanPlay(isIos: false, ownsFullGame: false, maps, maps, Mission.Onslaught));
        // None outside the catalog.
        Assert.False(GameAccess.CanPlay(isIos: true, ownsFullGame: true, maps + 1, maps));
        // Map 0 is refused too.
        Assert.False(GameAccess.CanPlay(isIos: false, ownsFullGame: true, 0, maps));
    }

    [Fact]
    public void AVersionOneSaveIsMigrated()
    {
        // No "version": written before saves carried one. The shipped catalog has five maps, so
        // Repair drops map 20 before Migrate could renumber it; the record and the story flag move.
        File.WriteAllText(SlotFile("slot1.json"), """
            { "gems": 40,
              "levels": { "1": { "completed": true, "stars": 3, "plays": 1, "wins": 1 },
                          "20": { "completed": true, "stars": 2, "plays": 1, "wins": 1 } },
              "flags": [ "story:21" ],
              "record": { "closestCallLives": 4, "closestCallLevel": 20 } }
            """);
        var slots = Slots();
        var (state, profile) = slots.Open(0);
        Assert.Equal(SlotState.Ok, state);
        Assert.Equal(2, profile!.Version);
        // Map 20 is gone, so only map 1 remains.
        Assert.Equal(new[] { 1 }, profile.Levels.Keys);
        Assert.Equal(new[] { "story:23" }, profile.Flags);
        Assert.Equal(21, profile.Record.ClosestCallLevel);

        Assert.True(slots.Save(0, profile));   // saved as version 2, it is not renumbered again
        // Load reads the file back at version 2, so the record's level stays 21.
        Assert.Equal(21, slots.Load(0).Record.ClosestCallLevel);
    }

    [Fact]
    public void SettingsAreWrittenAndReadBackAsAppDoes()
    {
        var storage = new FileSaveStorage(folder);
        var settings = new Settings { Music = false, MusicVolume = 0.25f, DamageNumbers = true, Fullscreen = false, LastSlot = 2 };
        // Written through the same storage and JSON context that the profiles use.
        Assert.True(storage.Write("settings.json", JsonSerializer.Serialize(settings, MetaJsonContext.Default.Settings)));

        // Assert.Equivalent compares the two settings member by member.
        Assert.Equivalent(settings, JsonSerializer.Deserialize(storage.Read("settings.json")!, MetaJsonContext.Default.Settings));
        // A file from before a setting existed keeps that setting's default.
        Assert.Equivalent(new Settings { Sfx = false }, JsonSerializer.Deserialize("{ \"sfx\": false }", MetaJsonContext.Default.Settings));
    }
}
