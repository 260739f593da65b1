/*
 * Checks the finer rules behind battle commands: tier caps and sell refunds, rally limits, how
 * long summons last, enemy abilities, frozen and chilled towers, and data validation. Each battle
 * comes from Shipped.Battle on a shipped map, usually in Sandbox mode with enemies placed by
 * distance along a path. The last test loads the shipped files through a reader that swaps chosen
 * strings. It expects every problem this creates to be reported together in one
 * InvalidDataException.
 */
using SpellStone.Sim;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Tests;

/// <summary>The rules and error paths the battle jobs rest on, with the shipped data.</summary>
public class BattleRuleTests
{
    private static readonly DataCatalog Catalog = Shipped.Catalog;

    /// <summary>
    /// Counts only living enemies with the given id, so dead ones still in the list are ignored.
    /// </summary>
    private static int Count(BattleSim sim, string enemy) => sim.Enemies.Count(e => e.Alive && e.Def.Id == enemy);

    [Fact]
    public void TowersStopAtTheMapsTierCapAndSellForLessOnceTheWavesBegin()
    {
        var sim = Shipped.Battle(1, new BattleLoadout());
        // Extra gold, so cost never decides the outcome of the build and upgrade checks.
        sim.SandboxGold(1000);
        Assert.False(sim.Build(0, "fire"));      // not offered on this map
        Assert.True(sim.Build(0, "archer"));
        Assert.False(sim.Build(0, "militia"));   // the spot is taken
        Assert.True(sim.Upgrade(0));
        Assert.False(sim.Upgrade(0));            // map 1 stops at two of the archers' three tiers

        var tiers = Catalog.Towers["archer"].Tiers;
        int spent = tiers[0].Cost + tiers[1].Cost;
        // Before the first wave, selling returns everything spent on both tiers.
        Assert.Equal(spent, sim.SellValue(0));
        sim.CallWave();
        // Once waves begin, the refund is the total spent times Rules.SellRefund, rounded down.
        Assert.Equal((int)MathF.Floor(spent * Rules.SellRefund), sim.SellValue(0));

        Assert.True(sim.Build(1, "militia"));
        var tower = sim.TowerAt(1)!;
        // A rally point 1000 units away is pulled back to Rules.RallyMaxDistance from the tower.
        Assert.True(sim.SetRally(1, tower.Pos + new Vec2(0, 1000)));
        Assert.Equal(Rules.RallyMaxDistance, Vec2.Distance(tower.Rally, tower.Pos), 0.1f);
    }

    [Fact]
    public void SummonsStayForTheirTimeThenLeave()
    {
        // A summon whose time is 0 would leave on its first tick (BattleTypes.cs reads that as "no timeout").
        var sim = Shipped.Battle(3, new BattleLoadout { HeroId = "oakheart" });
        sim.Sandbox = true;
        var call = Catalog.Powerups["call_to_arms"];
        var treants = Catalog.Heroes["oakheart"].Special;
        // A local function that counts units of kind Summon. It is read again after each run.
        int Summons() => sim.Units.Count(u => u.Kind == UnitKind.Summon);
        // Both summon groups are placed at the point 1500 units along the first path.
        var road = sim.Paths[0].Sample(1500);
        Assert.True(sim.CastPowerup("call_to_arms", road));
        Assert.True(sim.HeroSpecial(road));
        // Half a second lets both summon groups appear.
        sim.Run(0.5f);
        Assert.Equal(call.Count + treants.Count, Summons());

        // The powerup's summons last call.Duration. One second before that both groups remain, and
        // one second after it only the treants are left. After treants.Duration in all, none
        // remain, which assumes the treants outlast the call.
        sim.Run(call.Duration - 1);
        Assert.Equal(call.Count + treants.Count, Summons());
        sim.Run(1);
        Assert.Equal(treants.Count, Summons());
        sim.Run(treants.Duration - call.Duration);
        Assert.Equal(0, Summons());
    }

    [Fact]
    public void EnemiesRegenerateHealSummonStompAndSplit()
    {
        var sim = Shipped.Battle(4, new BattleLoadout
        {
            HeroId = "brannoc", Consumables = new() { ["frost_charge"] = 1, ["cataclysm"] = 1 },
        });
        sim.Sandbox = true;
        // Events are kept instead of being cleared each step, so the stomp can still be found
        // after many steps.
        sim.AutoClearEvents = false;
        // Troll, orc and shaman are placed together on path 1. The wraith and golem go on path 0,
        // and the brute far along it.
        foreach (var (enemy, path, dist) in new[] { ("troll", 1, 300f), ("orc", 1, 320f), ("shaman", 1, 340f),
                     ("wraith", 0, 300f), ("golem", 0, 100f), ("brute", 0, 1600f) })
            sim.SandboxSpawn(enemy, path, dist);
        sim.Step();
        var (troll, orc) = (sim.Enemies[0], sim.Enemies[1]);
        Assert.True(sim.UseConsumable("frost_charge", orc.Pos));
        sim.Run(0.6f);
        // Health is read 0.6 seconds after the frost charge and again one second later. By then
        // the troll has healed and the orc has not.
        var (trollHp, orcHp) = (troll.Hp, orc.Hp);
        sim.Run(1);
        Assert.True(troll.Hp > trollHp);   // trolls mend themselves
        Assert.Equal(orcHp, orc.Hp);
        // Nine more seconds give the shaman's heal, the wraith's summons and the brute's stomp
        // time to happen.
        sim.Run(9);
        Assert.True(orc.Hp > orcHp);       // the shaman mends the rest
        Assert.Equal(Catalog.Enemies["wraith"].SummonCount, Count(sim, "shambler"));
        Assert.Contains(sim.Events, e => e.Type == BattleEventType.EnemyStomp);   // the brute on the hero

        // Cataclysm clears the field. The golem splits into imps as it dies, and after one step
        // those imps are the only enemies left.
        Assert.True(sim.UseConsumable("cataclysm", default));
        sim.Step();
        Assert.Equal(Catalog.Enemies["golem"].SplitCount, Count(sim, "imp"));
        Assert.Equal(Count(sim, "imp"), sim.Enemies.Count);
    }

    [Fact]
    public void CastersFreezeTowersThatTapsAndGoldUndo()
    {
        var sim = Shipped.Battle(5, new BattleLoadout { Consumables = new() { ["cataclysm"] = 2 } });
        sim.Sandbox = true;
        sim.SandboxGold(2000);
        Assert.True(sim.Build(2, "archer") && sim.Build(3, "militia"));
        sim.SandboxSpawn("spellbreaker", 0, 900);
        // The spellbreaker is placed 900 along path 0. The test expects its first hex within half
        // its hex interval, plus 0.1 seconds of margin.
        sim.Run(Catalog.Enemies["spellbreaker"].HexInterval / 2 + 0.1f);
        Assert.True(sim.TowerAt(2)!.Frozen);    // the hex takes the nearest tower but troops
        Assert.False(sim.TowerAt(3)!.Frozen);
        // A frozen tower refuses both upgrade and sell.
        Assert.False(sim.Upgrade(2) || sim.Sell(2));
        int gold = sim.Gold;
        Assert.True(sim.Thaw(2));
        Assert.Equal(gold - 10, sim.Gold);     // a fifth of the 70 spent, in whole tens

        // The Ash King chills towers in reach until tapped, and calls help as his health falls.
        Assert.True(sim.Build(4, "archer"));
        // The Ash King is placed 1600 along path 0, and the test expects the archer at spot 4 to
        // be within his reach.
        sim.SandboxSpawn("ashking", 0, 1600);
        sim.Run(0.1f);
        var king = sim.Enemies.Single(e => e.Def.Villain);
        Assert.True(sim.TowerAt(4)!.Chilling);
        // Exactly ChillTaps taps from the catalog clear the chill.
        for (int tap = 0; tap < Catalog.Enemies["ashking"].ChillTaps; tap++) Assert.True(sim.TapTower(4));
        Assert.False(sim.TowerAt(4)!.Chilling);
        // Two cataclysms bring his health down into the phase that calls for help.
        Assert.True(sim.UseConsumable("cataclysm", default) && sim.UseConsumable("cataclysm", default));
        sim.Step();
        Assert.Equal(2, Count(sim, "brute"));   // first phase: "brute*2"
        // VaporizeNear, given the king's position, def and id, removes the tower at spot 4.
        Assert.True(sim.VaporizeNear(king.Pos, king.Def, king.Id));
        Assert.Null(sim.TowerAt(4));
    }

    [Fact]
    public void BrokenDataIsRefusedWithEachProblemNamed()
    {
        var dir = DataCatalog.FindDataDirectory(AppContext.BaseDirectory);
        // Searching upward from the drive root finds no data directory and throws.
        Assert.Throws<DirectoryNotFoundException>(() => DataCatalog.FindDataDirectory(Path.GetPathRoot(dir)!));

        // Each pair swaps text in one shipped file, and each swap breaks a different validation
        // rule. All six problems must appear in the single error message.
        var changes = new Dictionary<string, (string From, string To)>
        {
            ["levels/level_03.json"] = ("\"path\": \"sky\"", "\"path\": \"causeway\""),
            ["levels/level_01.json"] = ("{ \"x\": 700, \"y\": 1120 }", "{ \"x\": 300, \"y\": 1120 }"),
            ["levels/level_02.json"] = ("\"enemy\": \"goblin\"", "\"enemy\": \"ghoul\""),
            ["levels/level_04.json"] = ("{ \"x\": 1900, \"y\": 820 }", "{ \"x\": 1600, \"y\": 820 }"),
            ["heroes.json"] = ("\"unlock\": { \"totalStars\": 15 }", "\"unlock\": { \"afterLevel\": 9 }"),
            ["upgrades.json"] = ("\"costs\": [0, 0, 1, 1, 1]", "\"costs\": [0, 0, 1, 1]"),
        };
        // The reader returns null for a file that does not exist and passes every file it was not
        // told to change through unchanged.
        var error = Assert.Throws<InvalidDataException>(() => DataCatalog.Load(rel =>
        {
            var path = Path.Combine(dir, rel);
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path);
            return changes.TryGetValue(rel, out var change) ? text.Replace(change.From, change.To) : text;
        }));

        // Load collects every problem into one exception instead of stopping at the first.
        Assert.Contains("flying enemy 'bat' on ground path 'causeway'", error.Message);
        Assert.Contains("build spot (300,1120) outside the gameplay rect", error.Message);
        Assert.Contains("old_forest wave 1: unknown enemy 'ghoul'", error.Message);
        Assert.Contains("old_quarry: build spots 3 and 5 are 100 wu apart", error.Message);
        Assert.Contains("hero oakheart: unlock level 9 does not exist", error.Message);
        Assert.Contains("upgrade line Ranged: needs 5 costs and ranks", error.Message);
    }
}
