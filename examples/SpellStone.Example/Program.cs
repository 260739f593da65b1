using SpellStone.Meta;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Data;

// Plays the next map of save slot 1 with the bot, the way the Game joins the two libraries:
//   dotnet run --project examples/SpellStone.Example -- <save folder>
// Run again on the same folder and it goes on with that profile.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: SpellStone.Example <save folder>");
    return 2;
}

var catalog = DataCatalog.LoadFromDirectory(DataCatalog.FindDataDirectory(AppContext.BaseDirectory));
var slots = new SaveSlots(new FileSaveStorage(args[0]), catalog);
const int slot = 0;   // the first of the three slots, kept as slot1.json

var (state, profile) = slots.Open(slot);
if (state is SlotState.Damaged or SlotState.Newer)
{
    Console.Error.WriteLine($"Save slot 1 is {state}; it is left as it is.");
    return 1;
}
if (profile is null)
{
    profile = Progression.NewProfile(catalog, Difficulty.Normal);
    Console.WriteLine($"New profile on {profile.Difficulty}, hero {profile.SelectedHero}.");
}

int levelIndex = Progression.NextLevel(profile, catalog);
if (levelIndex == 0)
{
    Console.WriteLine($"Every map is cleared: {Progression.TotalStars(profile)} stars, {profile.Gems} gems.");
    return 0;
}

// The seed follows the battle count, so a run replays the same from the same save.
var loadout = Progression.Loadout(profile, catalog, seed: (ulong)profile.Record.Battles + 1);
var level = Missions.Build(catalog.Level(levelIndex)!, Mission.Campaign, catalog);
var sim = new BattleSim(catalog, level, loadout);
var result = new AutoPlayer(sim, BotStrategy.Sensible).PlayToEnd();
var reward = Progression.ApplyBattleResult(profile, catalog, levelIndex, result, loadout.HeroId ?? "");
if (!slots.Save(slot, profile))
{
    Console.Error.WriteLine("The profile could not be saved.");
    return 1;
}

Console.WriteLine($"Map {levelIndex} ({level.Name}): {(result.Won ? $"won with {result.LivesLeft} lives, {result.Stars} stars" : $"lost after {result.WavesCleared} waves")}, {result.Kills} kills in {result.Seconds:0} s.");
Console.WriteLine($"Rewards: {reward.Gems} gems, {reward.HeroXp} XP for {reward.HeroId}.");
Console.WriteLine($"Progress: {profile.Levels.Values.Count(l => l.Completed)}/{catalog.Levels.Count} maps, {Progression.TotalStars(profile)} stars, {profile.Gems} gems; next map {Progression.NextLevel(profile, catalog)}.");
return 0;
