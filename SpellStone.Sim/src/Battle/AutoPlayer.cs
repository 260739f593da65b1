/*
 * Drives a BattleSim with no human input. The constructor fixes a plan of one tower id per build
 * spot and an order in which to fill the spots. Think is called once per tick (PlayToEnd
 * alternates it with sim.Step) but acts only every DecisionSeconds. Each decision may open war
 * chests before the first wave, thaw chilled towers, build the next planned tower or else upgrade
 * one, and call waves; the Sensible strategy also casts powerups and the hero special. plan[i] is
 * the tower meant for spot spotOrder[i], so the two arrays must stay aligned whenever either is
 * rebuilt.
 */
using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Sim.Battle;

/// <summary>A automated player for balance testing.</summary>
public sealed class AutoPlayer
{
    /// <summary>
    /// Both the constructor and SensiblePlan compare AirShare against this; at 0.25 or more a level
    /// counts as air-heavy.
    /// </summary>
    const float AirHeavy = 0.25f;   // share of enemy HP that arrives by air
    const float Tick = Rules.TickDt;
    readonly BattleSim sim;
    readonly BotStrategy strategy;
    readonly int[] spotOrder;       // preferred build spots
    readonly string[] plan;         // aligned with spotOrder
    readonly BotOptions options;
    /// <summary>
    /// Seconds until the next decision. It starts at 0, so the first Think call acts at once, and
    /// each decision resets it to DecisionSeconds.
    /// </summary>
    float thinkTimer;
    /// <summary>
    /// Index into spotOrder where the round-robin upgrade search resumes; it moves one past each
    /// upgraded spot, so spots take turns.
    /// </summary>
    int upgradeCursor;
    /// <summary>
    /// Set when any wave's Spawns list, not the difficulty-filtered SpawnsFor, holds an enemy with
    /// a freeze duration; only then does ThawReserve hold gold back.
    /// </summary>
    readonly bool freezes;
    readonly bool usePowers;

    /// <summary>
    /// A test loadout like a typical profile would have at this level: upgrade points
    /// spent by line priority, and two hero training ranks per level cleared, up to ten.
    /// </summary>
    public static BattleLoadout TypicalLoadout(DataCatalog catalog, int levelIndex,
        Difficulty difficulty, ulong seed, string heroId, int starsPerMap = 3)
    {
        // Points are earned as if every earlier level was cleared with starsPerMap stars; with a
        // 1-based levelIndex, level 1 asks for 0 stars over 0 levels.
        int points = UpgradeProgression.PointsEarned(catalog, starsPerMap * (levelIndex - 1), levelIndex - 1);
        var ranks = new int[6];
        var order = new[] { UpgradeLine.Ranged, UpgradeLine.Meteor, UpgradeLine.Mage,
            UpgradeLine.CallToArms, UpgradeLine.Troops, UpgradeLine.Artillery };
        // Buying runs in passes: each pass buys at most one rank per line, in priority order, and
        // passes repeat until one buys nothing, so points spread across lines instead of maxing
        // the first.
        bool bought = true;
        while (bought)
        {
            bought = false;
            // Meteor and CallToArms at rank 4 sort to the front, letting their last rank claim
            // points first; the sort is stable, so the other lines keep their order, and keys are
            // read when the pass starts.
            foreach (var line in order.OrderBy(line => ranks[(int)line] == 4 &&
                line is UpgradeLine.Meteor or UpgradeLine.CallToArms ? 0 : 1))
            {
                int rank = ranks[(int)line];
                // Costs[rank] is the price of the next rank, so a line at the cap, or one not yet
                // introduced by this level, is skipped before the array is indexed.
                if (rank >= Rules.UpgradeRanks || catalog.UpgradeLine(line).IntroducedAtLevel > levelIndex) continue;
                int cost = catalog.UpgradeLine(line).Costs[rank];
                // An unaffordable line is skipped without ending the pass, so a cheaper later line
                // can still take the points.
                if (cost > points) continue;
                points -= cost;
                ranks[(int)line]++;
                bought = true;
            }
        }

        // Two training ranks per earlier level, capped at 10: level 4 gives 6, and level 6 or
        // later gives 10.
        int skills = Math.Min(10, 2 * (levelIndex - 1));
        // The ranks are split between attribute slots 0 and 2, with any odd rank going to slot 0:
        // 5 ranks give 3 and 2.
        var training = new[] { (skills + 1) / 2, 0, skills / 2, 0, 0, 0 };
        return new BattleLoadout
        {
            Difficulty = difficulty,
            HeroId = heroId,
            UpgradeRanks = ranks,
            HeroTraining = training,
            Seed = seed
        };
    }

    public AutoPlayer(BattleSim sim, BotStrategy strategy, bool usePowers = true, BotOptions? options = null)
    {
        this.sim = sim;
        this.strategy = strategy;
        this.usePowers = usePowers;
        this.options = options ?? new BotOptions();
        // Rejects NaN, infinities and intervals shorter than one tick, since Think runs only once
        // per tick and could never decide more often.
        if (!float.IsFinite(this.options.DecisionSeconds) || this.options.DecisionSeconds < Tick)
            throw new ArgumentOutOfRangeException(nameof(options),
                "Decision interval must be at least one tick.");
        // Naive fills spots in index order; Sensible starts from the spots that see the most path
        // within 320 units, with ties kept in index order.
        spotOrder = strategy == BotStrategy.Naive
            ? Enumerable.Range(0, sim.Spots.Length).ToArray()
            : Enumerable.Range(0, sim.Spots.Length).OrderByDescending(Coverage).ToArray();
        plan = strategy == BotStrategy.Naive ? NaivePlan() : SensiblePlan();
        var rotation = this.options.TowerRotation;
        if (rotation is { Length: > 0 })
        {
            if (rotation.Any(id => !sim.Level.Towers.Contains(id)))
                throw new ArgumentException("The tower rotation contains a locked tower.", nameof(options));
            // A non-empty rotation overrides either strategy's plan and is cycled over all spots:
            // three ids over five spots give A, B, C, A, B.
            plan = Enumerable.Range(0, sim.Spots.Length).Select(i => rotation[i % rotation.Length]).ToArray();
        }
        // This is checked once here; it decides whether upgrades from tier 2 up keep a thaw
        // reserve.
        freezes = sim.Level.Waves.SelectMany(w => w.Spawns)
            .Any(s => sim.Catalog.Enemies.TryGetValue(s.Enemy, out var def) && def.FreezeDuration > 0);

        // On air-heavy levels, or where runeguards spawn on this difficulty, the coverage order is
        // replaced by one fitted to each planned tower.
        if (strategy == BotStrategy.Sensible && (AirShare() >= AirHeavy ||
            sim.Level.Waves.SelectMany(w => w.SpawnsFor(sim.Loadout.Difficulty)).Any(s => s.Enemy == "runeguard")))
        {
            // Give each planned tower the free spot where it covers the most.
            var free = Enumerable.Range(0, sim.Spots.Length).ToList();
            for (int i = 0; i < spotOrder.Length; i++)
            {
                // Earlier plan entries get first pick, MaxBy keeps the first spot on ties, and
                // each spot is taken once, so spotOrder stays a permutation of the spot indices.
                spotOrder[i] = free.MaxBy(spot => CounterCoverage(spot, plan[i]));
                free.Remove(spotOrder[i]);
            }
        }

        if (strategy == BotStrategy.Sensible && usePowers && this.options.MoveHero && sim.Hero is not null)
        {
            // Stand 60% along the first ground path.
            int ground = Array.FindIndex(sim.PathDefs, p => !p.Flying);
            // The hero goes 60% of the way along this path: for a 1000-unit path, to the point 600
            // units in.
            var path = sim.Paths[ground];
            sim.MoveHero(path.Sample(path.Length * 0.6f));
        }
    }

    /// <summary>Runs to completion (or time-out), returning the result.</summary>
    public BattleResult PlayToEnd(float maxSeconds = 1800)
    {
        // The time cap is converted to whole ticks, truncating. Think runs before each Step, so
        // each decision acts on the state the next tick starts from.
        int ticks = (int)(maxSeconds * Rules.TicksPerSecond);
        for (int i = 0; i < ticks && sim.State == BattleState.Running; i++)
        {
            Think();
            sim.Step();
        }
        return sim.Result();
    }

    public void Think()
    {
        // Counts down one tick per call; with DecisionSeconds equal to five ticks, decisions land
        // on about calls 1, 6, 11 and so on.
        thinkTimer -= Tick;
        if (thinkTimer > 0) return;
        thinkTimer = options.DecisionSeconds;

        // Every war chest the sim still allows is opened while the wave number is 0, with
        // Vec2.Zero as the target.
        if (sim.WaveNumber == 0)
            foreach (var c in sim.Catalog.Consumables)
                if (c.Kind == ConsumableKind.WarChest && sim.CanUseConsumable(c.Id))
                    sim.UseConsumable(c.Id, Vec2.Zero);   // before the first wave
        // Thawing runs before building, so thaw costs are paid before gold goes into new towers.
        if (strategy == BotStrategy.Sensible && options.ThawTowers) Defrost();
        BuildOrUpgrade();
        // The first wave is called only once at least one tower stands. Later waves come early
        // only with EarlyWhenClear, when the sim allows a call and no live enemy remains.
        if (sim.WaveNumber == 0 && sim.Spots.Any(s => s is not null))
            sim.CallWave();
        else if (options.EarlyWhenClear && sim.CanCallWave && !sim.Enemies.Any(e => e.Alive))
            sim.CallWave();
        if (strategy == BotStrategy.Sensible && usePowers)
        {
            UsePowerups();
            // The special fires when at least three live ground enemies are within 260 units of a
            // living hero; flying enemies are not counted.
            if (options.HeroSpecial && sim.Hero is { Dead: false } && sim.CanUseHeroSpecial &&
                CountNear(sim.Hero.Pos, 260) >= 3)
                sim.HeroSpecial(null);
        }
    }

    void Defrost()
    {
        for (int s = 0; s < sim.Spots.Length; s++)
        {
            // Taps until a tap fails or the tower stops chilling; the loop body is empty because
            // TapTower does the work.
            while (sim.TapTower(s) && sim.Spots[s]!.Chilling) { }
            int cost = sim.ThawCost(s);
            // After tapping, it pays to thaw when the cost is positive and fits in current gold.
            if (cost > 0 && cost <= sim.Gold) sim.Thaw(s);
        }
    }

    void BuildOrUpgrade()
    {
        for (int i = 0; i < spotOrder.Length; i++)
        {
            int spot = spotOrder[i];
            // The first empty spot in spotOrder is the only build candidate, so spots fill
            // strictly in order.
            if (sim.Spots[spot] is not null) continue;
            string id = plan[i];
            // Returning here also skips upgrades, so gold builds up for this tower.
            if (sim.BuildCost(id) > sim.Gold) return;   // save up, don't undermine the plan
            sim.Build(spot, id);
            // At most one tower is built per decision.
            return;
        }

        if (options.RushUpgrades)
        {
            // Rush mode picks the spot whose tower has the most tiers on this level, then the
            // highest current tier, pushing one tower up before the others; the result is -1 when
            // none can upgrade.
            int top = Enumerable.Range(0, sim.Spots.Length)
                .Where(sim.CanUpgradeTier)
                .OrderByDescending(s => sim.Level.TiersOf(sim.Spots[s]!.Def))
                .ThenByDescending(s => sim.Spots[s]!.Tier)
                .FirstOrDefault(-1);
            // Upgrades from tier 2 up must leave ThawReserve gold unspent.
            int reserve = top >= 0 && sim.Spots[top]!.Tier >= 2 ? ThawReserve() : 0;
            if (top >= 0 && sim.UpgradeCost(top) + reserve <= sim.Gold) sim.Upgrade(top);
            return;
        }

        // The search starts at upgradeCursor and stops at the first upgradable spot even when it
        // is unaffordable, so cheaper spots later in the order wait their turn.
        for (int i = 0; i < spotOrder.Length; i++)   // keep upgrading, round-robin
        {
            int spot = spotOrder[(upgradeCursor + i) % spotOrder.Length];
            if (!sim.CanUpgradeTier(spot)) continue;
            int reserve = sim.Spots[spot]!.Tier >= 2 ? ThawReserve() : 0;
            if (sim.UpgradeCost(spot) + reserve <= sim.Gold)
            {
                sim.Upgrade(spot);
                // Moves the cursor past the upgraded spot: with cursor 2, i of 1 and 6 spots, it
                // becomes 4.
                upgradeCursor = (upgradeCursor + i + 1) % spotOrder.Length;
            }
            return;
        }
    }

    /// <summary>
    /// Reserves enough to thaw the two costliest towers: each tower's Spent times ThawShare,
    /// truncated, keeping the two largest. For spends of 400, 300 and 200, only the 400 and 300
    /// shares count. The reserve is 0 unless the strategy is Sensible and an enemy freezes.
    /// </summary>
    int ThawReserve() => strategy != BotStrategy.Sensible || !freezes ? 0 :
        sim.Spots.Where(t => t is not null).Select(t => (int)(t!.Spent * Rules.ThawShare)).OrderDescending().Take(2).Sum();

    void UsePowerups()
    {
        foreach (var power in sim.Level.Powerups)
        {
            // Only the id "meteor" uses the Meteor option; every other powerup id is governed by
            // Reinforcements.
            bool permitted = power == "meteor" ? options.Meteor : options.Reinforcements;
            if (!permitted) continue;
            if (sim.PowerupCooldown(power) > 0) continue;
            // A living boss takes priority: the powerup lands on the first boss in enemy order.
            var boss = sim.Enemies.FirstOrDefault(e => e.Alive && e.Def.Boss);
            if (boss is not null) { sim.CastPowerup(power, boss.Pos); continue; }
            bool air = power == "meteor";
            // Meteor counts flying enemies too and needs 4 within 170 units; other powerups count
            // only ground enemies and need 3. Failing that, the powerup targets a leaking enemy.
            var (center, count) = DensestCluster(170, air);
            if (count >= (air ? 4 : 3)) sim.CastPowerup(power, center);
            else if (Leaker(air) is { } e) sim.CastPowerup(power, e.Pos);
        }
    }

    Enemy? Leaker(bool air)
    {
        Enemy? best = null;
        foreach (var e in sim.Enemies)
            if (e.Alive && (air || !e.Flying) && e.Dist >= e.PathLength * 0.7f && e.Hp >= 150 &&
                (best is null || e.Remaining < best.Remaining)) best = e;
        return best;
    }

    (Vec2 Pos, int Count) DensestCluster(float radius, bool air = false)
    {
        // Candidate centres are live enemy positions, and each enemy counts itself. The first
        // enemy with the strictly highest count wins, and (Vec2.Zero, 0) comes back when nothing
        // qualifies.
        Vec2 best = Vec2.Zero;
        int bestCount = 0;
        foreach (var e in sim.Enemies)
        {
            if (!e.Alive || (e.Flying && !air)) continue;
            int c = CountNear(e.Pos, radius, air);
            if (c > bestCount) { bestCount = c; best = e.Pos; }
        }
        return (best, bestCount);
    }

    int CountNear(Vec2 pos, float radius, bool air = false)
    {
        int n = 0;
        // An enemy exactly at the radius counts.
        foreach (var e in sim.Enemies) if (e.Alive && (air || !e.Flying) && Vec2.Distance(e.Pos, pos) <= radius) n++;
        return n;
    }

    float Coverage(int spot)
    {
        var pos = sim.SpotPositions[spot];
        float score = 0;
        for (int p = 0; p < sim.Paths.Length; p++)
        {
            var path = sim.Paths[p];
            // Samples every path, flying paths included, every 40 units; each sample within 320
            // units adds one point.
            for (float d = 0; d < path.Length; d += 40)
                if (Vec2.Distance(path.Sample(d), pos) <= 320) score++;
        }
        return score;
    }

    /// <summary>The share of the enemy hit points on this difficulty that arrives by air.</summary>
    float AirShare()
    {
        float air = 0, all = 0;
        foreach (var spawn in sim.Level.Waves.SelectMany(w => w.SpawnsFor(sim.Loadout.Difficulty)))
        {
            if (!sim.Catalog.Enemies.TryGetValue(spawn.Enemy, out var def)) continue;
            all += def.Hp * spawn.Count;
            if (def.Flying) air += def.Hp * spawn.Count;
        }
        return all > 0 ? air / all : 0;
    }

    /// <summary>
    /// How much of the paths a tower at this spot reaches, skipping flying paths it
    /// cannot target and weighting the ones it can.
    /// </summary>
    float CounterCoverage(int spot, string towerId)
    {
        var tower = sim.Catalog.Towers[towerId];
        // Troop towers use the rally distance. Other towers use the range of tier min(TiersOf, 3),
        // so on a level allowing 2 tiers, tier 2's range is used.
        float range = tower.Category == TowerCategory.Troops ? Rules.RallyMaxDistance :
            tower.Tiers[Math.Min(sim.Level.TiersOf(tower), 3) - 1].Range;
        float score = 0;
        for (int p = 0; p < sim.Paths.Length; p++)
        {
            bool flying = sim.PathDefs[p].Flying;
            if (flying && !tower.TargetsAir) continue;
            // Flying path samples weigh 4 for arrow towers and 0.5 for others that can target
            // air.
            float weight = flying ? (tower.DamageType == DamageType.Arrow ? 4f :
                0.5f) : 1f;
            var path = sim.Paths[p];
            for (float d = 0; d < path.Length; d += 40)
                if (Vec2.Distance(path.Sample(d), sim.SpotPositions[spot]) <= range) score += weight;
        }
        return score;
    }

    /// <summary>The level's first ranged tower on every spot.</summary>
    string[] NaivePlan()
    {
        string towerId = sim.Level.Towers.FirstOrDefault(t => sim.Catalog.Towers[t].Category == TowerCategory.Ranged)
                     ?? sim.Level.Towers[0];
        return Enumerable.Repeat(towerId, sim.Spots.Length).ToArray();
    }

    /// <summary>
    /// A rotation of ranged, troop, magic and artillery towers, each picked
    /// to counter the enemies of the level.
    /// </summary>
    string[] SensiblePlan()
    {
        var allowed = sim.Level.Towers.ToHashSet();
        var enemyIds = sim.Level.Waves.SelectMany(w => w.SpawnsFor(sim.Loadout.Difficulty)).Select(s => s.Enemy).ToHashSet();
        // Returns the first id the level allows, or null when none is; nulls are filtered out when
        // the sequences below are built.
        string First(params string[] ids) => ids.FirstOrDefault(allowed.Contains)!;

        string air = First("ironguard", "skirmisher", "militia");
        string magic = enemyIds.Contains("runeguard") || enemyIds.Contains("troll") || enemyIds.Contains("golem")
            ? First("storm", "fire", "frost")
            : enemyIds.Contains("imp") ? First("frost", "fire", "storm") : First("fire", "frost", "storm");
        string anti = enemyIds.Contains("shambler") || enemyIds.Contains("wraith") || enemyIds.Contains("brute")
            ? First("fire", "storm") : First("frost", "storm", "fire");
        string ranged = First("archer");
        string artillery = First("thrower");
        int flyingKinds = enemyIds.Count(e => sim.Catalog.Enemies[e].Flying);
        // On air-heavy levels (3 or more flying kinds, or a quarter of HP arriving by air), the
        // artillery slot becomes archers and ironguard leaves the air choice.
        if (flyingKinds >= 3 || AirShare() >= AirHeavy)
        {
            artillery = First("archer");
            air = First("skirmisher", "militia");
        }
        // Spellbreakers switch the anti slot to thrower, or else archer.
        if (enemyIds.Contains("spellbreaker")) anti = First("thrower", "archer");

        // Runeguards with runewings: alternate ranged, magic and troops per spot.
        if (enemyIds.Contains("runeguard") && enemyIds.Contains("runewing"))
        {
            string[] counters = new[] { ranged, First("storm", "fire", "frost"), ranged, air }
                .Where(x => x is not null).Select(x => x!).ToArray();
            // With every counter locked, the level's whole tower list is cycled, as below.
            if (counters.Length == 0) counters = sim.Level.Towers.ToArray();
            return Enumerable.Range(0, sim.Spots.Length).Select(i => counters[i % counters.Length]).ToArray();
        }

        // A 12-slot rotation with nulls removed, cycled over the spots: with 14 spots and no
        // nulls, spots 12 and 13 get ranged and air again.
        var seq = new[] { ranged, air, magic, artillery, ranged, anti, air, magic, ranged, artillery, anti, air }
            .Where(x => x is not null).Select(x => x!).ToArray();
        // With every slot locked, the level's own tower list is cycled instead.
        if (seq.Length == 0) seq = sim.Level.Towers.ToArray();
        return Enumerable.Range(0, sim.Spots.Length).Select(i => seq[i % seq.Length]).ToArray();
    }
}
