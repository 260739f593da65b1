/*
 * Gives DataCatalog.Load a small set of JSON files held in memory, through its path-reader
 * callback. Checks that each kind of field survives parsing: dictionaries keyed by enums, optional
 * values, nested arrays, level tuning and mission tuning. The files also contain a trailing comma
 * and a comment, which the reader must accept. The second test removes a required file in one
 * case. In another it empties a map's assault stages while missions.json still bans a tower there,
 * and both must be refused.
 */
using SpellStone.Sim.Data;

namespace SpellStone.Tests;

/// <summary>The committed JSON context reads every kind of data file DataCatalog.Load asks for.</summary>
public class DataLoadingTests
{
    /// <summary>
    /// Keyed by the relative path that Load asks for. Level files sit under levels/.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new()
    {
        ["enemies.json"] = """
            [ { "id": "grunt", "name": "Grunt", "hp": 40, "speed": 50, "bounty": 5,
                "resist": { "Arrow": 0.25, "Fire": -0.5 }, "phaseSummons": ["bat"], "splitInto": "bat", "splitCount": 2 },
              { "id": "bat", "name": "Bat", "hp": 10, "speed": 80, "flying": true, }, // trailing comma and comment
            ]
            """,
        ["towers.json"] = """
            [ { "id": "archer", "name": "Archers", "category": "Ranged", "damageType": "Arrow", "targetsAir": true,
                "tiers": [ { "cost": 70, "range": 300, "damage": 6 }, { "cost": 110, "range": 320, "damage": 10, "fromMap": 2 } ] },
              { "id": "barracks", "name": "Barracks", "category": "Troops", "damageType": "Melee",
                "tiers": [ { "cost": 90, "soldierHp": 50, "soldierDamage": 3, "soldierRangedRange": 200 } ] } ]
            """,
        ["heroes.json"] = """
            [ { "id": "knight", "name": "Knight", "hp": 300, "damageType": "Melee", "unlock": { "afterLevel": 1 },
                "special": { "name": "Wall", "kind": "Bulwark", "cooldown": 20, "damageReduction": 0.5 } } ]
            """,
        ["powerups.json"] = """[ { "id": "meteor", "name": "Meteor", "line": "Meteor", "cooldown": 60, "count": 3 } ]""",
        ["consumables.json"] = """
            [ { "id": "war_chest", "name": "War Chest", "kind": "WarChest", "price": 30, "gold": 200 },
              { "id": "frost_charge", "name": "Frost Charge", "kind": "FrostCharge", "price": 50, "targeted": true, "radius": 150 } ]
            """,
        ["upgrades.json"] = """
            [ { "id": "Ranged", "name": "Archery", "costs": [1, 2, 3, 4, 5],
                "ranks": [ { "name": "A" }, { "name": "B" }, { "name": "C" }, { "name": "D" }, { "name": "E" } ] } ]
            """,
        ["difficulty.json"] = """[ { "id": "Normal", "name": "Normal" }, { "id": "Expert", "name": "Expert", "hpMul": 1.5, "bossHpMul": 2 } ]""",
        ["worldmap.json"] = """
            { "width": 4000, "height": 3000, "pins": [ { "level": 1, "x": 100, "y": 200, "trail": [[1, 2], [3, 4]] } ],
              "regions": [ { "name": "Vale", "x": 10, "y": 20, "theme": "meadow" } ] }
            """,
        ["levels/level_01.json"] = """
            { "index": 1, "id": "l1", "name": "First", "startGold": 250, "towers": ["archer", "barracks"], "powerups": ["meteor"],
              "paths": [ { "id": "road", "points": [[400, 300], [2900, 300]] }, { "id": "sky", "flying": true, "points": [[400, 900], [2900, 900]] } ],
              "buildSpots": [ { "x": 600, "y": 500, "rally": [600, 330] }, { "x": 900, "y": 500 } ],
              "waves": [ { "spawns": [ { "enemy": "grunt", "count": 3, "path": "road" },
                                       { "enemy": "bat", "path": "sky", "onlyOn": "Expert" } ] } ],
              "assaultStages": [ { "start": 0, "enemies": ["grunt"] } ],
              "tuning": { "Expert": { "hpMul": 1.2, "spawnSpacing": { "grunt": 0.8 } } },
              "visual": { "theme": "moss", "decor": [ { "art": "tree", "x": 5, "y": 6, "flip": true } ], "water": [[[1, 1], [2, 2], [3, 1]]], "bridges": [[1, 2, 0.5]] } }
            """,
        ["missions.json"] = """{ "1": { "heroicDisabledTower": "barracks", "heroicHp": { "Normal": 1.5 }, "onslaughtGold": { "Expert": 50 } } }""",
    };

    /// <summary>
    /// Returns null for any path not in the set. The second test shows Load treating that as a
    /// missing file.
    /// </summary>
    private static string? Read(Dictionary<string, string> files, string path) => files.TryGetValue(path, out var text) ? text : null;

    [Fact]
    public void EveryKindOfDataFileIsRead()
    {
        var catalog = DataCatalog.Load(path => Read(Files, path));

        var grunt = catalog.Enemies["grunt"];
        Assert.Equal(0.25f, grunt.Resist[DamageType.Arrow]);
        // Resistances may be negative, as with Fire at -0.5.
        Assert.Equal(-0.5f, grunt.Resist[DamageType.Fire]);
        Assert.Equal(["bat"], grunt.PhaseSummons);
        Assert.True(catalog.Enemies["bat"].Flying);
        Assert.Equal(TowerCategory.Troops, catalog.Towers["barracks"].Category);
        Assert.Equal(2, catalog.Towers["archer"].Tiers[1].FromMap);
        Assert.Equal(HeroSpecialKind.Bulwark, catalog.Heroes["knight"].Special.Kind);
        Assert.Equal(1, catalog.Heroes["knight"].Unlock.AfterLevel);
        Assert.Equal(UpgradeLine.Meteor, catalog.Powerups["meteor"].Line);
        Assert.Equal(ConsumableKind.WarChest, catalog.Consumable("war_chest").Kind);
        Assert.Equal(5, catalog.UpgradeLine(UpgradeLine.Ranged).Ranks.Count);
        Assert.Equal(2f, catalog.Difficulty(Difficulty.Expert).BossHpMul);
        // A multiplier left out of the file reads as null, not zero.
        Assert.Null(catalog.Difficulty(Difficulty.Normal).BossHpMul);
        Assert.Equal("Vale", catalog.WorldMap.Regions[0].Name);
        // Trail points are pairs of numbers, read as float arrays.
        Assert.Equal([3f, 4f], catalog.WorldMap.Pins[0].Trail[1]);

        var level = catalog.Level(1)!;
        // onlyOn names a difficulty by its enum name.
        Assert.Equal(Difficulty.Expert, level.Waves[0].Spawns[1].OnlyOn);
        // The rally is optional; the second build spot has none.
        Assert.Equal([600f, 330f], level.BuildSpots[0].Rally!);
        Assert.Equal(0.8f, level.Tuning[Difficulty.Expert].SpawnSpacing["grunt"]);
        Assert.Equal("grunt", level.AssaultStages[0].Enemies[0]);
        Assert.True(level.Visual.Decor[0].Flip);
        Assert.Equal(3, level.Visual.Water[0].Count);

        var tune = catalog.MissionTuning[1];
        Assert.Equal("barracks", tune.DisabledTower(Mission.Heroic));
        // missions.json sets no Onslaught ban for map 1, so the result is null.
        Assert.Null(tune.DisabledTower(Mission.Onslaught));
        Assert.Equal(1.5f, tune.HeroicHp[Difficulty.Normal]);
        Assert.Equal(50, tune.OnslaughtGold[Difficulty.Expert]);
    }

    [Fact]
    public void MissingAndBannedDataAreRefused()
    {
        // A copy, so the shared Files set stays the same for the other test.
        var noTowers = new Dictionary<string, string>(Files);
        noTowers.Remove("towers.json");
        // A missing required file throws FileNotFoundException, not InvalidDataException.
        Assert.Throws<FileNotFoundException>(() => DataCatalog.Load(path => Read(noTowers, path)));

        // A ban on a map without challenges leaves nothing to restrict.
        var noAssault = new Dictionary<string, string>(Files);
        // Map 1 loses its only assault stage while missions.json still bans barracks there.
        noAssault["levels/level_01.json"] = noAssault["levels/level_01.json"].Replace("""[ { "start": 0, "enemies": ["grunt"] } ]""", "[]");
        Assert.Throws<InvalidDataException>(() => DataCatalog.Load(path => Read(noAssault, path)));
    }
}
