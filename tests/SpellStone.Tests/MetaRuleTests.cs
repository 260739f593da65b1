/*
 * Checks the progression rules against the shipped catalog: gems per star and difficulty, lost and
 * won battles, map pins, challenge missions, upgrades, hero joining and training, achievements,
 * and how save slots treat damaged, newer, hand-edited and old-numbered files. Most tests build a
 * profile with Play.New or Play.Veteran, drive it through Play.Clear or
 * Progression.ApplyBattleResult, then read the profile back. The save tests write raw JSON into a
 * temporary folder and open it through SaveSlots over FileSaveStorage.
 */
using SpellStone.Meta;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Data;

namespace SpellStone.Tests;

/// <summary>The rules and error paths the Meta jobs rest on, with the shipped data.</summary>
public class MetaRuleTests : IDisposable
{
    private static readonly DataCatalog Catalog = Shipped.Catalog;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty folder, and
    /// Dispose removes it with everything written into it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("spellstone-").FullName;
    public void Dispose() => Directory.Delete(folder, recursive: true);

    private void WriteSlotFile(string name, string contents) => File.WriteAllText(Path.Combine(folder, name), contents);
    /// <summary>
    /// Slot indexes start at 0 but the file names start at 1, so slot 0 is slot1; Single fails the
    /// test unless exactly one set-aside copy exists.
    /// </summary>
    private string SetAside(int slot) => File.ReadAllText(Directory.GetFiles(folder, $"slot{slot + 1}.damaged-*.json").Single());

    [Fact]
    public void FirstClearsPayPerNewStarAndReplaysPayPerStarOnTop()
    {
        var profile = Play.New();
        Assert.Equal(10, Play.Clear(profile, 1, stars: 1).Gems);
        var better = Play.Clear(profile, 1, stars: 3);
        Assert.False(better.FirstClear);
        Assert.Equal(2, better.NewStars);
        // Going from one star to three pays the two new stars, 15 and 20, plus 2 for each of the
        // three stars as a replay, so 35 + 6 = 41.
        Assert.Equal(15 + 20 + 2 * 3, better.Gems);
        Assert.Equal(2 * 2, Play.Clear(profile, 1, stars: 2).Gems);   // a worse replay keeps the three stars
        // The two-star replay paid only 2 × 2 = 4 and left the best result of three stars in
        // place.
        Assert.Equal(3, profile.Level(1).Stars);
    }

    [Fact]
    public void TheDifficultyScalesTheGemsRoundedToTheNearest()
    {
        // With no star count given, the 45 matches 10 + 15 + 20, the three first-clear stars seen
        // above.
        Assert.Equal(68, Play.Clear(Play.New(Difficulty.Expert), 1).Gems);              // 45 × 1.5 = 67.5
        Assert.Equal(19, Play.Clear(Play.New(Difficulty.Casual), 1, stars: 2).Gems);    // 25 × 0.75 = 18.75
    }

    [Fact]
    public void ALostBattleKeepsItsConsumablesAndGivesAQuarterOfTheXpAndNoProgress()
    {
        var profile = Play.New();
        var used = new Dictionary<string, int> { ["blast_charge"] = 1, ["cataclysm"] = 1 };
        var lost = Progression.ApplyBattleResult(profile, Catalog, 1, new BattleResult { ConsumablesUsed = used }, "brannoc");
        // The XP is a quarter of the sum, (80 + 20) / 4 = 25, and a loss pays no gems.
        Assert.Equal(((80 + 20) / 4, 0), (lost.HeroXp, lost.Gems));
        Assert.Equal((1, 0, false), (profile.Level(1).Plays, profile.Level(1).Wins, profile.Level(1).Completed));
        // A loss takes no consumables, so the single blast_charge is still owned afterwards.
        Assert.Equal((0, 1), (profile.PendingReveal, Progression.Owned(profile, "blast_charge")));
        // The closest-call record keeps its starting value, so a loss does not count as a close
        // call.
        Assert.Equal(int.MaxValue, profile.Record.ClosestCallLives);

        // The same used counts on a win do take the consumables.
        Progression.ApplyBattleResult(profile, Catalog, 1, new BattleResult { Won = true, Stars = 1, ConsumablesUsed = used }, "brannoc");
        Assert.Equal(0, Progression.Owned(profile, "blast_charge"));
        Assert.Equal(0, Progression.Owned(profile, "cataclysm"));   // never held: stays at zero
    }

    [Fact]
    public void PinsShowHiddenLockedCompletedAndPastTheLastMapRevealed()
    {
        var profile = Play.New();
        // On a fresh profile map 1 is Locked, not Revealed, and map 2 is Hidden.
        Assert.Equal(PinState.Locked, Progression.Pin(profile, Catalog, 1));
        Assert.Equal(PinState.Hidden, Progression.Pin(profile, Catalog, 2));

        profile = Play.Veteran();
        Assert.Equal(PinState.Completed, Progression.Pin(profile, Catalog, 5));
        Assert.Equal(PinState.Revealed, Progression.Pin(profile, Catalog, 6));
        // A veteran profile has no next level to play.
        Assert.Equal(0, Progression.NextLevel(profile, Catalog));
        Assert.Equal(5, profile.PendingReveal);   // the last map reveals nothing after it
    }

    [Fact]
    public void ChallengesNeedAPerfectMapAndPayInFullOnlyOnce()
    {
        var profile = Play.New();
        for (int map = 1; map <= 3; map++) Play.Clear(profile, map);
        Play.Clear(profile, 4, stars: 2);
        // With map 4 at two stars the next mission is still the campaign, since challenges need
        // all three stars.
        Assert.Equal(Mission.Campaign, Progression.NextMission(profile, Catalog, 4));
        Assert.False(Progression.IsMissionOpen(profile, Catalog, 3, Mission.Heroic));   // map 3 has none

        Play.Clear(profile, 4);
        // The first Heroic win pays 30 even at one star.
        Assert.Equal(30, Play.Clear(profile, 4, stars: 1, mission: Mission.Heroic).Gems);
        var again = Play.Clear(profile, 4, mission: Mission.Heroic);
        // A repeated Heroic win pays only 5 and is no longer a first win.
        Assert.Equal((false, 5), (again.MissionFirstWin, again.Gems));
        Assert.Equal(3, profile.Level(4).Stars);   // a challenge leaves the campaign's stars

        // A default BattleResult is a loss, so the Onslaught pays nothing and is not marked won.
        var lost = Progression.ApplyBattleResult(profile, Catalog, 4, new BattleResult(), "brannoc", Mission.Onslaught);
        Assert.Equal(0, lost.Gems);
        Assert.False(Progression.IsMissionWon(profile, 4, Mission.Onslaught));
    }

    [Fact]
    public void UpgradesWaitForTheirLineAndThePointsStopAtRankFiveAndThreeStarsEverywhereBuyThemAll()
    {
        var profile = Play.New();
        Play.Clear(profile, 1);
        Assert.False(Progression.BuyUpgrade(profile, Catalog, UpgradeLine.CallToArms));   // its line opens with map 3
        for (int rank = 1; rank <= 5; rank++) Assert.True(Progression.BuyUpgrade(profile, Catalog, UpgradeLine.Ranged));
        // At rank five there is no next cost, so a sixth purchase fails.
        Assert.Null(Progression.NextUpgradeCost(profile, Catalog, UpgradeLine.Ranged));
        Assert.False(Progression.BuyUpgrade(profile, Catalog, UpgradeLine.Ranged));
        Assert.True(Progression.BuyUpgrade(profile, Catalog, UpgradeLine.Troops));
        Assert.True(Progression.BuyUpgrade(profile, Catalog, UpgradeLine.Troops));
        // Map 1's three stars have paid for five Ranged ranks and two Troops ranks by this point.
        Assert.False(Progression.BuyUpgrade(profile, Catalog, UpgradeLine.Troops));   // rank 3 costs 1, none left

        foreach (var level in Catalog.Levels.Skip(1)) Play.Clear(profile, level.Index);
        // Each while loop ends once BuyUpgrade returns false, at rank five or when points run out;
        // mastery then shows three stars on every map pay for every rank.
        foreach (var line in Catalog.UpgradeLines) while (Progression.BuyUpgrade(profile, Catalog, line.Id)) { }
        Assert.True(Progression.AllUpgradesMastered(profile, Catalog));
    }

    [Fact]
    public void HeroesJoinByMapOrStarsAndTrainingNeedsPointsUpToRankFive()
    {
        var profile = Play.New();
        Play.Clear(profile, 1);
        Play.Clear(profile, 2);
        // Both heroes join on the same clear, in this order.
        Assert.Equal(new[] { "torvak", "maren" }, Play.Clear(profile, 3).HeroesUnlocked);   // map 3, and 9 stars
        Assert.False(Progression.SelectHero(profile, Catalog, "rime"));

        var fresh = Play.New();
        Assert.False(Progression.Train(fresh, "brannoc", HeroAttribute.Hp));   // level 1: no points
        Assert.False(Progression.Train(fresh, "sela", HeroAttribute.Hp));      // not joined
        // Setting the XP directly skips battles and gives brannoc the points of level 10.
        fresh.Hero("brannoc").Xp = Progression.XpForLevel(10);
        Assert.Equal(10, Progression.HeroLevel(Progression.XpForLevel(11)));
        for (int rank = 1; rank <= 5; rank++) Assert.True(Progression.Train(fresh, "brannoc", HeroAttribute.Hp));
        // Hp stops at rank five, but the Speed purchase after it shows points were still left.
        Assert.False(Progression.Train(fresh, "brannoc", HeroAttribute.Hp));
        Assert.True(Progression.Train(fresh, "brannoc", HeroAttribute.Speed));
    }

    [Fact]
    public void AchievementsWaitForEveryMissionAndThePerfectOneForEveryStar()
    {
        var profile = Play.New();
        // Every map but map 5 gets three stars, which is what keeps the perfect achievement out of
        // reach.
        foreach (var level in Catalog.Levels) Play.Clear(profile, level.Index, stars: level.Index == 5 ? 2 : 3);
        Play.Clear(profile, 4, mission: Mission.Heroic);
        // One challenge is still unwon, so no achievement counts yet.
        Assert.Null(Achievements.Highest(profile));

        Achievements.Acknowledge(profile, AchievementKind.PerfectGuardian);   // not earned: not marked seen
        Play.Clear(profile, 4, mission: Mission.Onslaught);
        Assert.Equal(AchievementKind.Guardian, Achievements.Highest(profile));
        // Winning Onslaught on map 4 completes every mission the catalog counts.
        Assert.Equal(Achievements.MissionCount(Catalog), Achievements.MissionsWon(profile, Catalog));

        int gems = profile.Gems;
        var last = Play.Clear(profile, 5);
        Assert.Equal(gems + last.Gems, profile.Gems);   // the Perfect Guardian pays no gems
        // The earlier Acknowledge did not hide it: it is pending now that it is earned.
        Assert.Contains(AchievementKind.PerfectGuardian, Achievements.Pending(profile));
    }

    [Fact]
    public void DamagedSlotsAreSetAsideBeforeAnyWriteAndANewerBackupIsKept()
    {
        // Slot 1 holds an array, slot 2 an undefined difficulty, and slot 3 unreadable text with a
        // backup of version 3.
        WriteSlotFile("slot1.json", "[1, 2]");
        WriteSlotFile("slot2.json", "{ \"difficulty\": 7 }");
        WriteSlotFile("slot3.json", "not json");
        WriteSlotFile("slot3.bak.json", "{ \"version\": 3 }");
        var slots = new SaveSlots(new FileSaveStorage(folder), Catalog);

        Assert.Equal((SlotState.Damaged, (Profile?)null), slots.Open(0));   // no backup to fall back on
        // A damaged summary still reports the catalog's full star total of three per level.
        Assert.Equal(new SlotSummary(1, Difficulty.Normal, 0, 0, 3 * Catalog.Levels.Count, 0, "", DateTime.MinValue, 0, SlotState.Damaged),
            slots.Summary(1));   // an undefined difficulty
        // The version 3 backup makes slot 3 read as Newer rather than Damaged.
        Assert.Equal(SlotState.Newer, slots.Open(2).State);

        Assert.True(slots.Save(0, Play.New()));
        // Saving over a damaged slot first moves its old contents aside unchanged.
        Assert.Equal("[1, 2]", SetAside(0));
        Assert.False(File.Exists(Path.Combine(folder, "slot1.bak.json")));   // damage is never backed up
        slots.Delete(1);
        // Deleting a damaged slot sets its contents aside too.
        Assert.Equal("{ \"difficulty\": 7 }", SetAside(1));
    }

    [Fact]
    public void RepairClampsAHandEditedSave()
    {
        WriteSlotFile("slot1.json", """
            { "version": 2, "gems": -50, "pendingReveal": 9, "selectedHero": "rime",
              "levels": { "0": { "completed": true }, "1": { "completed": true, "stars": 7, "plays": 2, "wins": 5 },
                          "2": null, "6": { "completed": true } },
              "upgrades": { "Ranged": 9 },
              "heroes": { "brannoc": { "xp": -10, "training": { "Attack": 8 } }, "nobody": { "xp": 5 } },
              "inventory": { "cataclysm": 0, "blast_charge": 2, "gold_bar": 3 } }
            """);
        // Every field in the JSON above is out of range or unknown, and Open still returns Ok
        // after repair.
        var (state, profile) = new SaveSlots(new FileSaveStorage(folder), Catalog).Open(0);

        Assert.Equal(SlotState.Ok, state);
        // Negative gems become 0, and a pending reveal of 9 comes down to 5.
        Assert.Equal((0, 5), (profile!.Gems, profile.PendingReveal));
        // Levels 0, 6 and the null level 2 are dropped, leaving only level 1.
        Assert.Equal(new[] { 1 }, profile.Levels.Keys);
        // Stars 7 come down to 3, and wins 5 come down to the 2 plays.
        Assert.Equal((3, 2), (profile.Level(1).Stars, profile.Level(1).Wins));
        Assert.Equal(5, profile.Upgrades[UpgradeLine.Ranged]);
        // The unknown hero nobody is dropped.
        Assert.Equal(new[] { "brannoc" }, profile.Heroes.Keys);
        // XP of -10 becomes 0, and Attack training of 8 becomes rank 5.
        Assert.Equal((0, 5), (profile.Hero("brannoc").Xp, profile.Hero("brannoc").Rank(HeroAttribute.Attack)));
        // The zero count and gold_bar are both dropped from the inventory.
        Assert.Equal(new[] { "blast_charge" }, profile.Inventory.Keys);
        Assert.Equal("brannoc", profile.SelectedHero);   // rime joins after map 4
    }

    [Fact]
    public void MigrationMovesTheLaterMapsToTheirNewNumbers()
    {
        var old = new Profile { Version = 1, PendingReveal = 22 };
        for (int map = 1; map <= 23; map++) old.Levels[map] = new LevelProgress { Completed = true, Stars = map % 3 + 1 };
        // Copying the stars before Migrate keeps the expected values independent of whatever
        // Migrate does to old.
        var stars = old.Levels.ToDictionary(entry => entry.Key, entry => entry.Value.Stars);

        var profile = SaveSlots.Migrate(old);
        // Old maps 20, 21 and 22 move to 21, 23 and 24, the first 19 keep their numbers, and old
        // map 23 has no place left.
        Assert.Equal(Enumerable.Range(1, 19).Concat(new[] { 21, 23, 24 }), profile.Levels.Keys.Order());
        Assert.Equal((stars[20], stars[21], stars[22]), (profile.Level(21).Stars, profile.Level(23).Stars, profile.Level(24).Stars));
        Assert.Equal(20, profile.PendingReveal);   // the first map the old numbering lacked
    }
}
