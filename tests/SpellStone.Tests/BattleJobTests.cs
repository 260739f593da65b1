/*
 * Drives the battle simulation from start to end on the data shipped with the game. Shipped loads
 * one catalog from the data directory found beside the test binaries, and every test class shares
 * it. Each battle is built from a mission-specific copy of a map through Missions.Build. A test
 * sends a BattleSim its public commands (build, sell, upgrade, rally, call waves, run time, cast)
 * and then reads the live state or the final BattleResult. Several tests turn on Sandbox so they
 * can place enemies at chosen distances along a path.
 */
using SpellStone.Meta;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Tests;

/// <summary>The game's own data, read the way the Game reads it.</summary>
internal static class Shipped
{
    /// <summary>
    /// A static field, so the files are read once per test run. If FindDataDirectory throws, the
    /// type's initialization fails and so does every test that uses Shipped.
    /// </summary>
    public static readonly DataCatalog Catalog =
        DataCatalog.LoadFromDirectory(DataCatalog.FindDataDirectory(AppContext.BaseDirectory));

    /// <summary>A battle started as the Game starts one: the mission's copy of the map.</summary>
    public static BattleSim Battle(int map, BattleLoadout loadout, Mission mission = Mission.Campaign) =>
        new(Catalog, Missions.Build(Catalog.Level(map)!, mission, Catalog), loadout);
}

/// <summary>One test per job the Sim does on the shipped data.</summary>
public class BattleJobTests
{
    private static readonly DataCatalog Catalog = Shipped.Catalog;

    [Fact]
    public void TheShippedDataHasEveryKindTheCodeSwitchesOn()
    {
        // Levels must be numbered 1 to N in list order. Later code depends on this: Levels[^1] is
        // treated as the last map, and Level(n) looks a map up by its number.
        Assert.Equal(Enumerable.Range(1, Catalog.Levels.Count), Catalog.Levels.Select(l => l.Index));
        // Each level has exactly one pin on the world map.
        Assert.Equal(Catalog.Levels.Count, Catalog.WorldMap.Pins.Count);
        // At least one level lies past the free ones, so the full-game gate has something to lock.
        Assert.True(Catalog.Levels.Count > GameAccess.FreeLevels);
        Assert.True(Catalog.Level(1)!.Tutorial);
        Assert.Contains(Catalog.Levels, l => l.Paths.Any(p => p.Flying));
        // At least one map offers challenges and has a Heroic tower ban. The mission tests below
        // use map 4 for this.
        Assert.Contains(Catalog.Levels, l => l.HasChallenges() && Catalog.MissionTuning[l.Index].DisabledTower(Mission.Heroic) != null);
        // The story's default villain leads the last map.
        Assert.True(Catalog.Enemies["ashking"] is { Villain: true, Boss: true });
        Assert.Contains(Catalog.Levels[^1].Waves.SelectMany(w => w.Spawns), s => s.Enemy == "ashking");
        // Every HeroSpecialKind, ConsumableKind and TowerCategory value is used by at least one
        // entry. Order() sorts the distinct kinds so the sequence can be compared with
        // Enum.GetValues, which lists the values in ascending order.
        Assert.Equal(Enum.GetValues<HeroSpecialKind>(), Catalog.HeroList.Select(h => h.Special.Kind).Distinct().Order());
        Assert.Equal(Enum.GetValues<ConsumableKind>(), Catalog.Consumables.Select(c => c.Kind).Distinct().Order());
        Assert.Equal(Enum.GetValues<TowerCategory>(), Catalog.TowerList.Select(t => t.Category).Distinct().Order());
        Assert.True(Catalog.Powerups.ContainsKey("meteor") && Catalog.Powerups.ContainsKey("call_to_arms"));
    }

    [Fact]
    public void ABattleIsBuiltUpAndWonWithTheStarsItsLivesGive()
    {
        var profile = Progression.NewProfile(Catalog, Difficulty.Normal);
        // A fresh Normal profile gives the loadout: the free hero plus the starting gift, with a
        // fixed seed.
        var sim = Shipped.Battle(1, Progression.Loadout(profile, Catalog, seed: 1));
        int gold = sim.Gold;
        // Spot 6 is built and sold again before any wave has been called.
        Assert.True(sim.Build(6, "archer") && sim.Sell(6));
        Assert.Equal(gold, sim.Gold);   // sold before the first wave: a full refund
        Assert.True(sim.Build(0, "archer") && sim.Build(1, "militia") && sim.Upgrade(0));
        Assert.True(sim.SetRally(1, new Vec2(700, 1000)));
        // After a rally is set, every soldier's home must lie within 50 units of the new point.
        Assert.All(sim.TowerAt(1)!.Soldiers, u => Assert.True(Vec2.Distance(u.Home, new Vec2(700, 1000)) < 50));

        // The first call starts the battle. Ten seconds later the next wave is called early.
        Assert.True(sim.CallWave());
        sim.Run(10);
        gold = sim.Gold;
        Assert.True(sim.CallWave());    // the second wave, called early, pays for the time left
        Assert.True(sim.Gold > gold);
        // Each simulated second, gold goes to the first spot that accepts a build or an upgrade,
        // and the scan then stops. This keeps the map fortified until the battle leaves Running.
        while (sim.State == BattleState.Running)
        {
            sim.Run(1);
            for (int spot = 0; spot < sim.Spots.Length; spot++)
                if (sim.TowerAt(spot) is null ? sim.Build(spot, "archer") : sim.Upgrade(spot)) break;
        }

        var result = sim.Result();
        Assert.True(result.Won);
        Assert.Equal(result.LivesLeft >= 18 ? 3 : result.LivesLeft >= 10 ? 2 : 1, result.Stars);   // 18 lives for three stars, 10 for two
        // Applying the result marks map 1 completed. On a first clear, every star won counts as
        // new.
        var reward = Progression.ApplyBattleResult(profile, Catalog, 1, result, profile.SelectedHero);
        Assert.True(profile.Level(1).Completed);
        Assert.Equal(result.Stars, reward.NewStars);
    }

    [Fact]
    public void ABattleWithNoDefenceIsLost()
    {
        // An empty loadout and no towers, so nothing stops the first wave.
        var sim = Shipped.Battle(1, new BattleLoadout());
        sim.CallWave();
        // 600 simulated seconds gives the enemies time to use up every life.
        sim.Run(600);

        var result = sim.Result();
        Assert.Equal(BattleState.Lost, sim.State);
        Assert.False(result.Won);
        // A loss leaves zero lives and earns zero stars.
        Assert.Equal((0, 0), (result.LivesLeft, result.Stars));
        Assert.False(sim.Build(0, "archer"));   // an ended battle takes no more commands
    }

    [Fact]
    public void TheHeroWalksWhereSentAndCastsItsSpecial()
    {
        var sim = Shipped.Battle(1, new BattleLoadout { HeroId = "brannoc" });
        sim.Sandbox = true;
        var post = new Vec2(700, 960);
        // MoveHero only sets a destination. After 10 seconds the hero must stand within 2 units of
        // it.
        Assert.True(sim.MoveHero(post));
        sim.Run(10);
        Assert.True(Vec2.Distance(sim.Hero!.Pos, post) < 2);

        // Three goblins are placed close together along path 0. The test expects all of them to be
        // within the reach of the hero's special.
        foreach (var dist in new[] { 430f, 450f, 470f }) sim.SandboxSpawn("goblin", 0, dist);
        // One step puts the spawned enemies on the field before the special is cast.
        sim.Step();
        Assert.True(sim.HeroSpecial());   // Bulwark: stuns the foes around him
        Assert.All(sim.Enemies, e => Assert.True(e.StunTime > 0));
        Assert.True(sim.Hero.BulwarkTime > 0);
        // Once cast, the special cannot be used again until it recharges.
        Assert.False(sim.CanUseHeroSpecial);
    }

    [Fact]
    public void APowerupAndItemsStrikeTheField()
    {
        var profile = Progression.NewProfile(Catalog, Difficulty.Normal);
        var sim = Shipped.Battle(3, Progression.Loadout(profile, Catalog, seed: 1));
        sim.Sandbox = true;
        int gold = sim.Gold;
        // War chest takes no target, so the default position is passed. It adds the catalog's gold
        // at once.
        Assert.True(sim.UseConsumable("war_chest", default));
        Assert.Equal(gold + Catalog.Consumable("war_chest").Gold, sim.Gold);

        // Three orcs are placed close together, and the meteor is aimed at the middle one.
        foreach (var dist in new[] { 400f, 420f, 440f }) sim.SandboxSpawn("orc", 0, dist);
        sim.Step();
        var at = sim.Enemies[1].Pos;
        Assert.True(sim.CastPowerup("meteor", at));
        Assert.False(sim.CastPowerup("meteor", at));         // cooling down
        Assert.True(sim.UseConsumable("blast_charge", at));
        Assert.False(sim.UseConsumable("blast_charge", at));  // the gift held one
        // Three seconds let the strikes land. All three orcs must die.
        sim.Run(3);

        var result = sim.Result();
        Assert.Equal(3, result.Kills);
        // Only the successful cast is counted; the refused second meteor is not.
        Assert.Equal(1, result.PowerupsCast);
        Assert.Equal(1, result.ConsumablesUsed["blast_charge"]);
    }

    [Fact]
    public void TheBotWinsTheFirstMapOnNormal()
    {
        // The bot gets a typical loadout for map 1 on Normal with brannoc and plays with the
        // Sensible strategy until the battle ends.
        var loadout = AutoPlayer.TypicalLoadout(Catalog, 1, Difficulty.Normal, seed: 1, "brannoc");
        var result = new AutoPlayer(Shipped.Battle(1, loadout), BotStrategy.Sensible).PlayToEnd();

        Assert.True(result.Won);
    }

    [Fact]
    public void HeroicBansATowerAndToughensTheCampaignCopy()
    {
        var level = Catalog.Level(4)!;
        var tune = Catalog.MissionTuning[4];
        var banned = tune.DisabledTower(Mission.Heroic)!;
        // Missions.Build returns a separate run, so changes for the mission leave the catalog's
        // level untouched.
        var run = Missions.Build(level, Mission.Heroic, Catalog);

        Assert.DoesNotContain(banned, run.Towers);
        Assert.Contains(banned, level.Towers);   // the catalog's map is left as it was
        // Heroic, like Campaign, keeps the ordinary waves and has no assault stages.
        Assert.Empty(run.AssaultStages);
        Assert.Empty(Missions.Build(level, Mission.Campaign, Catalog).AssaultStages);
        Assert.Equal(level.Waves.Count, run.Waves.Count);
        // Each spawn count is scaled by tune.Heroic and rounded with MathF.Round.
        Assert.Equal((int)MathF.Round(level.Waves[0].Spawns[0].Count * tune.Heroic), run.Waves[0].Spawns[0].Count);

        var sim = new BattleSim(Catalog, run, new BattleLoadout());
        // Heroic adds extra start gold for each difficulty. The test reads the Normal entries for
        // a battle with an empty loadout.
        Assert.Equal(level.StartGold + tune.HeroicGold[Difficulty.Normal], sim.Gold);
        // The banned tower cannot be built, even though the catalog's map offers it.
        Assert.False(sim.Build(0, banned));
        sim.CallWave();
        sim.Step();
        var first = sim.Enemies[0];
        // An enemy's max health is its catalog hp times the Heroic hp multiplier for Normal.
        Assert.Equal(first.Def.Hp * tune.HeroicHp[Difficulty.Normal], first.MaxHp, 0.01f);
    }

    [Fact]
    public void OnslaughtSendsEachStageFromItsStartHarderAndRicher()
    {
        var level = Catalog.Level(4)!;
        var run = Missions.Build(level, Mission.Onslaught, Catalog);
        // Onslaught turns the map into a single wave, and the assault stages drive it.
        Assert.Single(run.Waves);
        Assert.Equal(level.AssaultStages.Count, run.AssaultStages.Count);
        Assert.DoesNotContain(Catalog.MissionTuning[4].DisabledTower(Mission.Onslaught), run.Towers);
        Assert.Equal(("orc", 15), (run.Waves[0].Spawns[0].Enemy, run.Waves[0].Spawns[0].Count));   // the campaign's 6, times 2.5

        var sim = new BattleSim(Catalog, run, new BattleLoadout());
        Assert.Equal(400 + 200, sim.Gold);   // the map's start gold and Onslaught's on Normal
        var second = level.AssaultStages[1];
        // This is an enemy that the second stage brings and the first stage does not. It must not
        // appear before the second stage starts.
        var newcomer = second.Enemies.Except(level.AssaultStages[0].Enemies).First();
        sim.CallWave();
        // Running to one second before the second stage's start, and then two seconds more,
        // brackets the moment the stage changes.
        sim.Run(second.Start - 1);
        Assert.Equal(1, sim.AssaultStage);
        Assert.DoesNotContain(sim.Enemies, e => e.Def.Id == newcomer);
        sim.Run(2);
        Assert.Equal(2, sim.AssaultStage);
        Assert.Contains(sim.Enemies, e => e.Def.Id == newcomer);
        // Under Onslaught an orc's 120 hp is multiplied by 1.15.
        Assert.All(sim.Enemies.Where(e => e.Def.Id == "orc"), e => Assert.Equal(120 * 1.15f, e.MaxHp, 0.01f));

        // A goblin's 5 gold, times missions.json's bounty of 1.2.
        var field = new BattleSim(Catalog, run, new BattleLoadout { Consumables = { ["cataclysm"] = 1 } }) { Sandbox = true };
        field.SandboxSpawn("goblin", 0, 400);
        field.Step();
        int gold = field.Gold;
        // Cataclysm kills the goblin, and its bounty of 5 × 1.2 = 6 is the only gold gained.
        Assert.True(field.UseConsumable("cataclysm", default));
        Assert.Equal(gold + 6, field.Gold);
    }
}
