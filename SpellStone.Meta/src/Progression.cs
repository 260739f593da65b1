using SpellStone.Sim;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Data;

namespace SpellStone.Meta;

/// <summary>What a finished battle earned, for the results screen.</summary>
public sealed class RewardSummary
{
    public bool Won { get; init; }
    public int Stars { get; init; }
    public int NewStars { get; init; }
    public int NewUpgradePoints { get; init; }
    public int Gems { get; init; }
    public bool FirstClear { get; init; }

    /// <summary>The hero that fought.</summary>
    public string HeroId { get; init; } = "";

    /// <summary>XP the battle put into <see cref="HeroId"/>.</summary>
    public int HeroXp { get; init; }
    public int HeroLevelBefore { get; init; }
    public int HeroLevelAfter { get; init; }

    /// <summary>Heroes newly unlocked by this battle.</summary>
    public List<string> HeroesUnlocked { get; init; } = new();

    public List<string> NewEncyclopediaEntries { get; init; } = new(); // "enemy:goblin", …

    /// <summary>Which mission ran — <see cref="Mission.Campaign"/> outside a Challenge.</summary>
    public Mission Mission { get; init; }

    /// <summary>True only the very first time this challenge mission was won. Its full
    /// payout is given once; replays award a token amount.</summary>
    public bool MissionFirstWin { get; init; }
}

/// <summary>
/// Map-screen state of a pin: what it shows and whether it can be touched.
/// </summary>
public enum PinState
{
    Hidden = 0,     // paths the hero has not walked yet — not drawn
    Revealed = 3,   // farther along the chain, nothing to walk on: dimmed, nothing visible
    Locked = 1,     // next to play
    Completed = 2,  // carries a command flag
}

/// <summary>
/// State derived from a <see cref="Profile"/> + catalog: what's unlocked, where the next
/// battle is, what hero/upgrades each battle launches with, and the reward math.
/// Reward tables are plain code constants — balance knobs, not save data.
/// </summary>
public static class Progression
{
    /// <summary>Gems per star for a campaign replay.</summary>
    private const int ReplayGemsPerStar = 2;

    /// <summary>Gems per star earned for the first time.</summary>
    private static readonly int[] FirstStarGems = { 10, 15, 20 };

    /// <summary>The opening inventory: two charged powers, one resupply.</summary>
    public static readonly IReadOnlyDictionary<string, int> StartingGift =
        new Dictionary<string, int> { ["blast_charge"] = 1, ["frost_charge"] = 1, ["war_chest"] = 1 };

    /// <summary>A fresh profile — opening charge and the heroes unlocked from the start.</summary>
    public static Profile NewProfile(DataCatalog catalog, Difficulty difficulty)
    {
        var now = DateTime.UtcNow;
        var p = new Profile
        {
            Difficulty = difficulty,
            CreatedUtc = now, LastPlayedUtc = now,
            Inventory = new Dictionary<string, int>(StartingGift),
        };
        foreach (var hero in catalog.HeroList.Where(h => IsHeroUnlocked(p, h)))
            p.Hero(hero.Id);
        // First throws if no hero is unlocked at the start, so the catalog must hold at least one
        // hero with no unlock requirements.
        p.SelectedHero = catalog.HeroList.First(h => IsHeroUnlocked(p, h)).Id;
        return p;
    }

    // ---- levels & pins ----

    public static bool IsCompleted(Profile p, int level) => p.Level(level).Completed;

    /// <summary>A level is playable once its predecessor is completed.</summary>
    public static bool IsUnlocked(Profile p, DataCatalog catalog, int level)
        => level >= 1 && level <= catalog.Levels.Count && (level == 1 || IsCompleted(p, level - 1));

    /// <summary>Lowest unlocked, uncompleted level; 0 = all cleared.</summary>
    public static int NextLevel(Profile p, DataCatalog catalog)
    {
        // Returns the first uncompleted level even if a later one is somehow completed, so gaps in
        // the chain are played first.
        for (var lv = 1; lv <= catalog.Levels.Count; lv++)
            if (!IsCompleted(p, lv)) return lv;
        return 0;
    }

    public static PinState Pin(Profile p, DataCatalog catalog, int level)
    {
        if (IsCompleted(p, level)) return PinState.Completed;
        // A level counts as revealed when it is level 1 or its predecessor is done. Past the
        // catalog's level count it has no battle to play, so it shows as Revealed rather than
        // Locked.
        var revealed = level == 1 || IsCompleted(p, level - 1);
        return !revealed ? PinState.Hidden
            : level <= catalog.Levels.Count ? PinState.Locked : PinState.Revealed;
    }

    public static int TotalStars(Profile p)
        => p.Levels.Values.Sum(l => l.Stars);

    /// <summary>Hero XP from a battle — the hero that fights, win or lose; a loss rewards a
    /// quarter, so a struggling level levels the hero you’re struggling with.</summary>
    public static int HeroXpFor(int levelIndex, BattleResult result)
    {
        // Level 3 won with 2 stars gives 80 + 60 + 20 = 160 XP. The same result lost gives 160 / 4
        // = 40, and integer division rounds down.
        var raw = 80 + 20 * levelIndex + 10 * result.Stars;
        return result.Won ? raw : raw / 4;
    }

    /// <summary>Gems for a finished challenge mission. Completion gems on the first win;
    /// every repeat earns only a token amount.</summary>
    public static int MissionGems(Mission m, bool first)
        => !first ? 5 : m == Mission.Onslaught ? 40 : 30;

    /// <summary>A challenge is offered once its level is perfect; Heroic opens first, and
    /// Onslaught follows its win.</summary>
    public static bool IsMissionOpen(Profile p, DataCatalog catalog, int levelIndex, Mission mission)
    {
        if (mission == Mission.Campaign) return true;
        var level = catalog.Level(levelIndex);
        if (level is null || !Missions.HasChallenges(level)) return false;
        // Levels before 4 offer challenges only once level 4 is completed.
        if (levelIndex < 4 && !IsCompleted(p, 4)) return false;
        var prog = p.Level(levelIndex);
        // Heroic needs a perfect standard run. Onslaught also needs Heroic won on the same level.
        return prog.Stars >= 3 && (mission == Mission.Heroic || prog.HeroicWon);
    }

    public static bool IsMissionWon(Profile p, int levelIndex, Mission mission) => mission switch
    {
        Mission.Heroic => p.Level(levelIndex).HeroicWon,
        Mission.Onslaught => p.Level(levelIndex).OnslaughtWon,
        _ => p.Level(levelIndex).Completed,
    };

    /// <summary>The next challenge offered — Heroic, then Onslaught; <c>Campaign</c> once both
    /// are won (or none is open yet).</summary>
    public static Mission NextMission(Profile p, DataCatalog catalog, int levelIndex)
    {
        if (!IsMissionOpen(p, catalog, levelIndex, Mission.Heroic)) return Mission.Campaign;
        var prog = p.Level(levelIndex);
        // Heroic is offered until won, then Onslaught until won, then Campaign.
        return prog.HeroicWon ? prog.OnslaughtWon ? Mission.Campaign : Mission.Onslaught : Mission.Heroic;
    }

    /// <summary>Apply a finished battle: subtract consumables used in a win, grant gems/XP/unlocks,
    /// and mark the reveal beat when a first clear lands mid-chapter. <paramref name="heroId"/> is
    /// the hero that fought.</summary>
    public static RewardSummary ApplyBattleResult(Profile p, DataCatalog catalog,
        int levelIndex, BattleResult result, string heroId, Mission mission = Mission.Campaign)
    {
        // Taken before any progress changes so that NewUpgradePoints reports only what this battle
        // added.
        var beforePoints = UpgradePointsEarned(p, catalog);
        var diff = catalog.Difficulty(p.Difficulty);
        if (!p.Levels.TryGetValue(levelIndex, out var prog)) p.Levels[levelIndex] = prog = new LevelProgress();
        prog.Plays++;
        p.PlaySeconds += result.Seconds;
        Record(p.Record, levelIndex, result, heroId);

        if (result.Won)
            foreach (var (id, n) in result.ConsumablesUsed)
            {
                // Consumables are only taken away on a win, and the count is clamped at zero, so
                // an id the profile never held cannot go negative.
                p.Inventory[id] = Math.Max(0,
                    (p.Inventory.TryGetValue(id, out var have) ? have : 0) - n);
            }

        var enemiesOut = new List<string>();
        foreach (var e in result.EnemiesSeen)
            if (p.Seen.Add("enemy:" + e)) enemiesOut.Add("enemy:" + e);

        // Snapshot before stars or completion change; the heroes that unlock afterwards are told
        // apart from this set.
        var beforeHeroes = catalog.HeroList.Where(h => IsHeroUnlocked(p, h))
            .Select(h => h.Id).ToHashSet();

        var firstClear = false;
        var newStars = 0;
        var gems = 0;
        var missionFirst = false;
        if (result.Won && mission != Mission.Campaign)
        {
            // A challenge win still counts as a win, but it leaves stars, best lives and
            // completion as they are.
            prog.Wins++;
            // A challenge win gets no first-clear bonus, and its repeats earn a token amount only.
            missionFirst = !IsMissionWon(p, levelIndex, mission);
            if (mission == Mission.Heroic) prog.HeroicWon = true; else prog.OnslaughtWon = true;
            gems = MissionGems(mission, missionFirst);
        }
        else if (result.Won)
        {
            firstClear = !prog.Completed;
            prog.Wins++;
            newStars = Math.Max(0, result.Stars - prog.Stars);
            // Walks only the star slots newly reached: old 1 star, new 3 stars pays
            // FirstStarGems[1] + FirstStarGems[2] = 15 + 20 = 35. A Stars value above 3 would
            // index past the table.
            for (var i = prog.Stars; i < result.Stars; i++) gems += FirstStarGems[i];
            // Replays also pay per star earned this run, on top of any newly reached stars; a
            // 2-star replay of a 2-star level pays 2 * 2 = 4 before the difficulty multiplier.
            if (!firstClear) gems += ReplayGemsPerStar * result.Stars;
            prog.Stars = Math.Max(prog.Stars, result.Stars);
            prog.BestLives = Math.Max(prog.BestLives, result.LivesLeft);
            prog.Completed = true;
            // Sets the reveal only on a first clear that has another pin after it on the world
            // map; the last pin sets nothing.
            if (firstClear && levelIndex < catalog.WorldMap.Pins.Count)
                p.PendingReveal = levelIndex + 1;
        }
        // The difficulty multiplier applies to campaign and challenge gems alike, rounded to the
        // nearest whole gem; 35 gems at 1.5 becomes 52.5, which rounds to 52.
        gems = (int)MathF.Round(gems * diff.GemMul);
        p.Gems += gems;

        // An empty hero id, as in Record, credits no hero: no entry is made and no XP is given.
        var hero = heroId != "" ? p.Hero(heroId) : new HeroProgress();
        var lvBefore = HeroLevel(hero.Xp);
        var xpGain = heroId != "" ? HeroXpFor(levelIndex, result) : 0;
        hero.Xp += xpGain;

        var heroesOut = catalog.HeroList
            .Where(h => IsHeroUnlocked(p, h) && !beforeHeroes.Contains(h.Id))
            .Select(h => h.Id).ToList();
        // Touching p.Hero creates the hero's progress entry so the new hero can be selected and
        // trained at once.
        foreach (var id in heroesOut) { p.Hero(id); p.NewHeroes.Add(id); }

        // Runs after gems, XP and unlocks are applied so that achievements see this battle's final
        // state.
        Achievements.AwardEligible(p, catalog);

        return new RewardSummary
        {
            Won = result.Won, Stars = result.Stars, NewStars = newStars,
            NewUpgradePoints = UpgradePointsEarned(p, catalog) - beforePoints,
            Gems = gems, FirstClear = firstClear,
            HeroId = heroId, HeroXp = xpGain,
            HeroLevelBefore = lvBefore, HeroLevelAfter = HeroLevel(hero.Xp),
            HeroesUnlocked = heroesOut,
            NewEncyclopediaEntries = enemiesOut, Mission = mission,
            MissionFirstWin = missionFirst,
        };
    }

    /// <summary>Fold one finished battle into the long-running record.</summary>
    private static void Record(WarRecord r, int levelIndex, BattleResult result, string heroId)
    {
        // Stamps the start of the record once, at its first battle.
        r.Since ??= DateTime.UtcNow;
        r.Battles++;
        r.BattleSeconds += result.Seconds;
        foreach (var (enemy, n) in result.KillsByEnemy)
            r.Kills[enemy] = r.Kills.GetValueOrDefault(enemy) + n;
        foreach (var (tower, n) in result.TowersBuilt)
            r.TowersBuilt[tower] = r.TowersBuilt.GetValueOrDefault(tower) + n;
        // An empty hero id counts the battle without crediting any hero.
        if (heroId != "")
            r.HeroBattles[heroId] = r.HeroBattles.GetValueOrDefault(heroId) + 1;
        r.Upgrades += result.Upgrades;
        r.PowerupsCast += result.PowerupsCast;
        r.HeroSpecials += result.HeroSpecials;
        r.ConsumablesUsed += result.ConsumablesUsed.Values.Sum();
        r.GoldEarned += result.GoldEarned;
        r.LivesLost += result.LivesLost;
        if (result.Kills > r.BloodiestKills) { r.BloodiestKills = result.Kills; r.BloodiestLevel = levelIndex; }
        // Closest call and longest battle are tracked for victories only; a loss would give zero
        // lives left every time.
        if (!result.Won) return;
        r.Victories++;
        if (result.LivesLeft < r.ClosestCallLives) { r.ClosestCallLives = result.LivesLeft; r.ClosestCallLevel = levelIndex; }
        if (result.Seconds > r.LongestBattle) { r.LongestBattle = result.Seconds; r.LongestBattleLevel = levelIndex; }
    }

    // ---- heroes ----

    public static bool IsHeroUnlocked(Profile p, HeroDef hero)
        => (hero.Unlock.AfterLevel == 0 || IsCompleted(p, hero.Unlock.AfterLevel))
        && (hero.Unlock.TotalStars == 0 || TotalStars(p) >= hero.Unlock.TotalStars);

    public static string UnlockText(HeroDef hero)
        => hero.Unlock.AfterLevel > 0 ? $"Complete map {hero.Unlock.AfterLevel}"
         : hero.Unlock.TotalStars > 0 ? $"Earn {hero.Unlock.TotalStars} stars"
         : "Available";

    /// <summary>Quadratic XP curve — early levels come quick, mastery costs.</summary>
    public static int XpForLevel(int level) => 60 * (level - 1) * level; // L2:120, L3:360, L4:720, L5:1200

    public static int HeroLevel(int xp)
    {
        var lv = 1;
        while (lv < Rules.HeroMaxLevel && xp >= XpForLevel(lv + 1)) lv++;
        return lv;
    }

    /// <summary>Two per level above 1.</summary>
    public static int TrainingPointsEarned(int xp) => (HeroLevel(xp) - 1) * Rules.TrainingPointsPerLevel;

    public static int TrainingPointsSpent(HeroProgress h) => h.Training.Values.Sum();
    /// <summary>
    /// This can go negative if XP is ever lowered below what was spent; CanTrain then refuses.
    /// </summary>
    public static int TrainingPointsAvailable(HeroProgress h) => TrainingPointsEarned(h.Xp) - TrainingPointsSpent(h);

    public static bool CanTrain(Profile p, string heroId, HeroAttribute attr)
        => p.Heroes.TryGetValue(heroId, out var h) && h.Rank(attr) < Rules.HeroAttributeRanks
           && TrainingPointsAvailable(h) > 0;

    public static bool Train(Profile p, string heroId, HeroAttribute attr)
    {
        if (!CanTrain(p, heroId, attr)) return false;
        var h = p.Heroes[heroId];
        // Each attribute goes up one rank per call and is capped at 5 by CanTrain.
        h.Training[attr] = h.Rank(attr) + 1;
        return true;
    }

    /// <summary>Full respec per hero, free of charge.</summary>
    public static void ResetTraining(Profile p, string heroId)
    {
        // An unknown hero id is ignored rather than raised as an error.
        if (p.Heroes.TryGetValue(heroId, out var h)) h.Training.Clear();
    }

    public static bool SelectHero(Profile p, DataCatalog catalog, string heroId)
    {
        if (!catalog.Heroes.TryGetValue(heroId, out var def) || !IsHeroUnlocked(p, def)) return false;
        p.SelectedHero = heroId;
        return true;
    }

    // ---- upgrade points (the persistent global power track) ----

    /// <summary>Current rank of an upgrade line — 0..5.</summary>
    public static int UpgradeRank(Profile p, UpgradeLine line)
        => p.Upgrades.TryGetValue(line, out var r) ? r : 0;

    public static int UpgradePointLimit(DataCatalog catalog)
        => UpgradeProgression.PointLimit(catalog);

    public static int UpgradePointsEarned(Profile p, DataCatalog catalog)
        => UpgradeProgression.PointsEarned(
            catalog, TotalStars(p),
            catalog.Levels.Count(level => p.Levels.TryGetValue(level.Index, out var prog) && prog.Completed));

    /// <summary>Points already invested — the sum of all bought ranks of every line.</summary>
    public static int UpgradePointsSpent(Profile p, DataCatalog catalog)
        => catalog.UpgradeLines.Sum(l => l.Costs.Take(UpgradeRank(p, l.Id)).Sum());

    public static int UpgradePointsAvailable(Profile p, DataCatalog catalog)
        => Math.Max(0, UpgradePointsEarned(p, catalog) - UpgradePointsSpent(p, catalog));

    public static bool AllUpgradesMastered(Profile p, DataCatalog catalog)
        => catalog.UpgradeLines.All(l => UpgradeRank(p, l.Id) >= l.Ranks.Count);

    /// <summary>The price of a line's next rank, or null when already maxed.</summary>
    public static int? NextUpgradeCost(Profile p, DataCatalog catalog, UpgradeLine line)
    {
        var rank = UpgradeRank(p, line);
        // The cap of 5 is fixed here, apart from Ranks.Count in AllUpgradesMastered. Costs must
        // hold at least five entries.
        return rank < Rules.UpgradeRanks ? catalog.UpgradeLine(line).Costs[rank] : null;
    }

    public static bool CanBuyUpgrade(Profile p, DataCatalog catalog, UpgradeLine line)
        => IsUnlocked(p, catalog, Math.Max(1, catalog.UpgradeLine(line).IntroducedAtLevel))
            && NextUpgradeCost(p, catalog, line) is { } c && c <= UpgradePointsAvailable(p, catalog);

    /// <summary>Buy a line's next rank with earned upgrade points. Spent points stay spent.</summary>
    public static bool BuyUpgrade(Profile p, DataCatalog catalog, UpgradeLine line)
    {
        if (!CanBuyUpgrade(p, catalog, line)) return false;
        p.Upgrades[line] = UpgradeRank(p, line) + 1;
        return true;
    }

    /// <summary>
    /// Clearing the ranks returns every spent point, because the amount spent is derived from the
    /// ranks.
    /// </summary>
    public static void RespecUpgrades(Profile p) => p.Upgrades.Clear();

    // ---- consumables shop ----

    public static int Owned(Profile p, string consumableId)
        => p.Inventory.TryGetValue(consumableId, out var n) ? n : 0;

    public static bool CanBuy(Profile p, ConsumableDef item) => p.Gems >= item.Price;

    public static bool Buy(Profile p, ConsumableDef item)
    {
        if (!CanBuy(p, item)) return false;
        p.Gems -= item.Price;
        // Buying adds one unit per purchase. Gems never go negative because CanBuy checks them
        // first.
        p.Inventory[item.Id] = Owned(p, item.Id) + 1;
        return true;
    }

    // ---- discoveries ("?" pins) ----

    public static bool IsSeen(Profile p, string key) => p.Seen.Contains(key);

    public static void RefreshDiscoveries(Profile p, DataCatalog catalog)
    {
        // Marks towers and powerups as seen as soon as their level becomes playable, not only
        // after it has been played.
        foreach (var level in catalog.Levels.Where(l => IsUnlocked(p, catalog, l.Index)))
        {
            foreach (var id in level.Towers) p.Seen.Add("tower:" + id);
            foreach (var id in level.Powerups) p.Seen.Add("powerup:" + id);
        }
    }

    // ---- battle bridge ----

    /// <summary>Per-battle inputs distilled from the profile.</summary>
    public static BattleLoadout Loadout(Profile p, DataCatalog catalog, ulong seed)
        => new()
        {
            Difficulty = p.Difficulty,
            UpgradeRanks = Enum.GetValues<UpgradeLine>().Select(l => UpgradeRank(p, l)).ToArray(),
            HeroId = string.IsNullOrEmpty(p.SelectedHero) ? null : p.SelectedHero,
            HeroTraining = Enum.GetValues<HeroAttribute>()
                .Select((p.Heroes.TryGetValue(p.SelectedHero, out var h) ? h : new HeroProgress()).Rank)
                .ToArray(),
            Consumables = p.Inventory.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value),
            Seed = seed,
        };
}
