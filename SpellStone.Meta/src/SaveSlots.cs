/*
 * Keeps three numbered profile slots in storage, each as a current JSON file plus a backup holding
 * the previous good save. Reading runs Open, then Parse, Repair and Migrate; if the current file
 * is blank or damaged but the backup parses, the backup text is copied over it and reported as
 * Recovered. Save copies an intact current file to the backup before writing. Damaged bytes are
 * written aside under a timestamped name rather than lost. A save declaring a version above
 * Profile.CurrentVersion is reported as Newer, and Save refuses to write over it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using SpellStone.Sim;
using SpellStone.Sim.Data;

namespace SpellStone.Meta;

public sealed class SaveSlots
{
    private ISaveStorage storage;
    private DataCatalog catalog;
    public SaveSlots(ISaveStorage storage, DataCatalog catalog) { this.storage = storage; this.catalog = catalog; }
    public const int Count = 3;
    /// <summary>
    /// Slots are zero-based in code but one-based in file names: slot 0 is slot1.json and slot 2 is
    /// slot3.json.
    /// </summary>
    private static string FileName(int slot) => "slot" + (slot + 1) + ".json";
    private static string BackupName(int slot) => "slot" + (slot + 1) + ".bak.json";

    /// <summary>
    /// The profile is null unless Open reports Ok or Recovered.
    /// </summary>
    public Profile Load(int slot) => Open(slot).Profile;
    public (SlotState State, Profile? Profile) Open(int slot)
    {
        string? current = storage.Read(FileName(slot));
        var (state, profile) = Parse(current);
        // A newer current file returns here, so the backup is never copied over it.
        if (state is SlotState.Ok or SlotState.Newer) return (state, profile);
        // Current damaged or gone: fall back to the backup written by the last successful save.
        string? backup = storage.Read(BackupName(slot));
        var (backupState, recovered) = Parse(backup);
        // A newer backup is reported as such and nothing is written.
        if (backupState == SlotState.Newer) return (SlotState.Newer, null);
        // Empty only when both files are blank; a missing current file with a damaged backup
        // reports Damaged.
        if (backupState != SlotState.Ok)
            return (state == SlotState.Empty && string.IsNullOrWhiteSpace(backup) ? SlotState.Empty : SlotState.Damaged, null);
        // Quarantine the original bytes before overwriting.
        if (!string.IsNullOrWhiteSpace(current)) SetAside(slot, current!);
        // The raw backup text is copied rather than the repaired profile, so the next Open parses
        // and repairs it again.
        storage.Write(FileName(slot), backup!);
        return (SlotState.Recovered, recovered);
    }

    public bool Save(int slot, Profile profile)
    {
        string? current = storage.Read(FileName(slot));
        SlotState state = Parse(current).State;
        if (state == SlotState.Newer) return false;
        // An intact current file becomes the backup; if that write fails, the save stops with the
        // current file untouched. When the slot is empty, the older backup is kept.
        if (state == SlotState.Ok && !storage.Write(BackupName(slot), current!)) return false;
        // Damaged contents are set aside because the write below replaces them.
        if (state == SlotState.Damaged) SetAside(slot, current!);
        // The caller's own profile object is stamped before serialization.
        profile.LastPlayedUtc = DateTime.UtcNow;
        return storage.Write(FileName(slot), JsonSerializer.Serialize(profile, MetaJsonContext.Default.Profile));
    }

    /// <summary>
    /// Only damaged contents are set aside; intact or newer files are deleted outright, together
    /// with the backup.
    /// </summary>
    public void Delete(int slot) { string? current = storage.Read(FileName(slot)); if (current is { Length: > 0 } && Parse(current).State == SlotState.Damaged) SetAside(slot, current); storage.Delete(FileName(slot)); storage.Delete(BackupName(slot)); }

    public SlotSummary? Summary(int slot)
    {
        // Because this goes through Open, building a summary can restore a backup and write files.
        var (state, profile) = Open(slot);
        if (state == SlotState.Empty) return null;
        // Damaged and Newer slots get a placeholder with zero progress; MaxStars is still three
        // per catalog level, so 24 levels give 72.
        if (profile == null)
            return new SlotSummary(slot, Difficulty.Normal, 0, 0, catalog.Levels.Count * 3, 0, "", DateTime.MinValue, 0, state);
        return new SlotSummary(slot, profile.Difficulty, profile.Levels.Values.Count(l => l.Completed), Progression.TotalStars(profile),
            catalog.Levels.Count * 3, profile.Gems, profile.SelectedHero, profile.LastPlayedUtc, profile.PlaySeconds,
            state, Achievements.Highest(profile));
    }

    // Damaged bytes are kept under an unambiguous name instead of being overwritten.
    private void SetAside(int slot, string json) =>
        storage.Write("slot" + (slot + 1) + ".damaged-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".json", json);

    private (SlotState State, Profile? Profile) Parse(string? json)
    {
        Profile? profile;
        // Null, empty or whitespace-only text counts as an empty slot without being parsed.
        if (string.IsNullOrWhiteSpace(json)) return (SlotState.Empty, null);
        try
        {
            using var document = JsonDocument.Parse(json!, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
            // A root that is an array, string or number is treated as damage.
            if (document.RootElement.ValueKind != JsonValueKind.Object) return (SlotState.Damaged, null);
            // A newer version is recognized, distinct from damage, so it cannot be overwritten or labeled corrupt.
            if (document.RootElement.TryGetProperty("version", out JsonElement version) && version.TryGetInt32(out int declared) && declared > Profile.CurrentVersion)
                return (SlotState.Newer, null);
            // The tolerant parse above only screens the root and version; the typed profile comes
            // from the generated serializer context.
            profile = JsonSerializer.Deserialize(json!, MetaJsonContext.Default.Profile);
            // A file with no version member is treated as version 1 so that Migrate renumbers its
            // levels.
            if (profile != null && !document.RootElement.TryGetProperty("version", out _))
                profile.Version = 1;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException
            or NotSupportedException or ArgumentException)
        {
            // Only these exception types count as damage; any other exception propagates to the
            // caller.
            return (SlotState.Damaged, null);
        }
        // An undefined difficulty makes Repair fail and the slot Damaged; otherwise the repaired
        // profile is migrated.
        return profile != null && Repair(profile, catalog) ? (SlotState.Ok, Migrate(profile)) : (SlotState.Damaged, null);
    }

    /// <summary>Clamp a parsed profile back into a safe state. A little damage is forgiven rather than the
    /// whole save being thrown away. Returns false only when the root itself is unusable.</summary>
    public static bool Repair(Profile p, DataCatalog catalog)
    {
        // This is the only case that returns false.
        if (!Enum.IsDefined(p.Difficulty)) return false;
        // Members absent from the JSON deserialize as null; empty collections let the loops below
        // and later callers iterate without null checks.
        p.Levels ??= new(); p.Upgrades ??= new(); p.Heroes ??= new(); p.Inventory ??= new();
        p.Seen ??= new(); p.Flags ??= new(); p.NewHeroes ??= new(); p.Record ??= new();
        p.Record.Kills ??= new(); p.Record.TowersBuilt ??= new(); p.Record.HeroBattles ??= new();
        p.SelectedHero ??= "";
        p.Gems = Math.Max(0, p.Gems);
        // NaN or infinity resets to 0; negatives are floored at 0.
        p.PlaySeconds = double.IsFinite(p.PlaySeconds) ? Math.Max(0, p.PlaySeconds) : 0;
        // Keeps PendingReveal between 0 and the catalog level count.
        p.PendingReveal = Math.Clamp(p.PendingReveal, 0, catalog.Levels.Count);
        // Iterating a snapshot allows entries to be removed from the dictionary inside the loop.
        foreach (var (level, progress) in p.Levels!.ToList())
        {
            if (level < 1 || level > catalog.Levels.Count || progress == null) { p.Levels.Remove(level); continue; }
            progress.Stars = Math.Clamp(progress.Stars, 0, 3);
            progress.BestLives = Math.Max(0, progress.BestLives);
            progress.Plays = Math.Max(0, progress.Plays);
            // Plays is floored first, so Plays -2 with Wins 5 ends as Plays 0 and Wins 0.
            progress.Wins = Math.Clamp(progress.Wins, 0, progress.Plays);
        }
        foreach (var (line, level) in p.Upgrades!.ToList())
        {
            if (!Enum.IsDefined(line)) p.Upgrades.Remove(line);
            else p.Upgrades[line] = Math.Clamp(level, 0, Rules.UpgradeRanks);
        }
        foreach (var (id, hero) in p.Heroes!.ToList())
        {
            // Heroes missing from the catalog are dropped together with their training.
            if (hero == null || !catalog.Heroes.ContainsKey(id)) { p.Heroes.Remove(id); continue; }
            hero.Xp = Math.Max(0, hero.Xp);
            hero.Training ??= new();
            foreach (var (attribute, level) in hero.Training.ToList())
            {
                if (!Enum.IsDefined(attribute)) hero.Training.Remove(attribute);
                else hero.Training[attribute] = Math.Clamp(level, 0, Rules.HeroAttributeRanks);
            }
        }
        // Entries with a zero or negative count, or an id no catalog consumable has, are removed.
        foreach (var (id, count) in p.Inventory!.ToList())
            if (count <= 0 || !catalog.Consumables.Any(c => c.Id == id)) p.Inventory.Remove(id);
        // Runs after the cleanup so unlock checks see repaired data. It falls back to the first
        // unlocked hero, then to the first listed hero, which requires a non-empty HeroList.
        if (!catalog.Heroes.TryGetValue(p.SelectedHero!, out var selected) || !Progression.IsHeroUnlocked(p, selected))
            p.SelectedHero = catalog.HeroList.FirstOrDefault(h => Progression.IsHeroUnlocked(p, h))?.Id ?? catalog.HeroList[0].Id;
        return true;
    }

    // Version 1 saves numbered the later levels differently: their progress and records are moved to the
    // current numbering, and levels past 22 are dropped.
    public static Profile Migrate(Profile p)
    {
        if (p.Version < 2)
        {
            // Entries above 22 are dropped before renumbering; the new keys 21, 23 and 24 are
            // distinct, so ToDictionary cannot collide.
            p.Levels = p.Levels.Where(entry => entry.Key <= 22)
                .ToDictionary(entry => RenumberLevel(entry.Key), entry => entry.Value);
            p.Record.ClosestCallLevel = RenumberLevel(p.Record.ClosestCallLevel);
            p.Record.LongestBattleLevel = RenumberLevel(p.Record.LongestBattleLevel);
            p.Record.BloodiestLevel = RenumberLevel(p.Record.BloodiestLevel);
            // This story flag was keyed to the old level 21, which is level 23 now.
            if (p.Flags.Remove("story:21")) p.Flags.Add("story:23");
            // Because the check runs after renumbering, a completed old level 20 (now 21) triggers
            // it. The reveal moves to the first uncompleted level of 1 to 24, or 0 when all 24 are
            // completed.
            if (p.PendingReveal >= 20
                || p.Levels.Any(entry => entry.Key >= 21 && entry.Value.Completed))
                p.PendingReveal = Enumerable.Range(1, 24).FirstOrDefault(level => !Progression.IsCompleted(p, level));
        }
        // Set for every profile, so the next Save writes version 2 and a reload skips renumbering.
        p.Version = 2;
        return p;
    }

    // 1-19 unchanged; 20 becomes 21, 21 becomes 23, 22 becomes 24.
    internal static int RenumberLevel(int level) => level switch { 20 => 21, 21 => 23, 22 => 24, _ => level };
}

public interface ISaveStorage
{
    /// <summary>
    /// Returns null when nothing is stored under the name.
    /// </summary>
    string? Read(string name);
    /// <summary>
    /// Failure is reported through the result, which Save relies on to abort when the backup cannot
    /// be written.
    /// </summary>
    bool Write(string name, string contents);
    void Delete(string name);
}

public sealed class FileSaveStorage(string directory) : ISaveStorage
{
    public string? Read(string name) { var path = Path.Combine(directory, name); return File.Exists(path) ? File.ReadAllText(path) : null; }
    /// <summary>Flush and only then move, so a crash mid-write never truncates the existing save.</summary>
    public bool Write(string name, string contents)
    {
        try
        {
            // Creates the directory on the first write.
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, name); string temporary = path + ".tmp";
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write))
            {
                // Flush(true) asks the OS to push the bytes to disk before the move.
                using var writer = new StreamWriter(stream); writer.Write(contents); writer.Flush(); stream.Flush(true);
            }
            // The overwrite move replaces any existing file of that name with the finished
            // temporary file.
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
    public void Delete(string name) { var path = Path.Combine(directory, name); if (File.Exists(path)) File.Delete(path); }
}
