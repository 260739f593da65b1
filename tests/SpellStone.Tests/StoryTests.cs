using SpellStone.Game.Story;
using SpellStone.Sim.Data;

namespace SpellStone.Tests;

/// <summary>The shipped story.json, read as App reads it, speaks only of what the catalog holds.</summary>
public class StoryTests
{
    [Fact]
    public void ShippedStoryParsesAndNamesOnlyCatalogIds()
    {
        var catalog = Shipped.Catalog;
        var story = StoryData.Parse(File.ReadAllText(Path.Combine(DataCatalog.FindDataDirectory(AppContext.BaseDirectory), "story.json")));
        var levels = Enumerable.Range(1, catalog.Levels.Count).ToList();

        var villain = catalog.Enemies[story.VillainEnemy];
        Assert.True(villain.Villain);
        Assert.Equal(villain.Id, catalog.Levels[^1].Waves.SelectMany(w => w.Spawns).Single(s => catalog.Enemies[s.Enemy].Boss).Enemy);
        // One line for each phase the villain summons in.
        Assert.Equal(villain.PhaseSummons.Count, story.BattlePhases.Count);
        Assert.NotEmpty(story.BattleDeath);

        // Every shipped hero has a voice, and no voice is for a hero the catalog lacks.
        Assert.Equal(catalog.Heroes.Keys.Order(), story.Heroes.Keys.Order());
        Assert.All(levels, level => Assert.NotEmpty(story.BriefingFor(level, Difficulty.Normal)));
        Assert.All(story.Interludes, i => Assert.Contains(i.After, levels));

        // The chapters cover every level once and name every region of the world map.
        Assert.Equal(levels, story.Chapters.SelectMany(c => Enumerable.Range(c.FirstLevel, c.LastLevel - c.FirstLevel + 1)));
        Assert.Equal(catalog.WorldMap.Regions.Select(r => r.Name), story.Chapters.Select(c => c.Region).Distinct());
        Assert.NotEmpty(story.Credits);
    }
}
