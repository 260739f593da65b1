/*
 * Holds the game's story text loaded from JSON and answers lookups by level, difficulty and hero
 * id. Parse reads the whole document at once, builds dictionaries and arrays, and assigns them to
 * init-only properties, so the data is set only while parsing. Str and Lines turn missing or
 * wrongly typed fields into empty strings or arrays. The villain, battle, interludes, chapters and
 * credits sections must exist, or Parse throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Story;

/// <summary>
/// The game's story text, read from a JSON document by <see cref="Parse"/>.
/// </summary>
public sealed class StoryData
{
    /// <summary>
    /// Parse always sets this through Str, so a parsed file without an enemy field gets an empty
    /// string, not this default.
    /// </summary>
    public string VillainEnemy { get; private init; } = "ashking";
    public string VillainName { get; private init; } = "";
    public string VillainTitle { get; private init; } = "";
    /// <summary>
    /// With an empty name and title this yields ", ".
    /// </summary>
    public string VillainFullName => VillainName + ", " + VillainTitle;

    public string SageArt { get; private init; } = "sage";
    public string SageName { get; private init; } = "";
    public string SageTitle { get; private init; } = "";
    public string SageFullName => SageName + ", " + SageTitle;

    public IReadOnlyDictionary<int, string[]> Briefings { get; private init; }
        = new Dictionary<int, string[]>();
    /// <summary>
    /// Keyed by difficulty and level together, so the same level can carry extra lines for each
    /// difficulty.
    /// </summary>
    public IReadOnlyDictionary<(Difficulty, int), string[]> DifficultyBriefings { get; private init; }
        = new Dictionary<(Difficulty, int), string[]>();

    public IReadOnlyList<Interlude> Interludes { get; private init; } = Array.Empty<Interlude>();
    public string BattleIntro { get; private init; } = "";
    public string BattleEntrance { get; private init; } = "";
    public IReadOnlyList<string> BattlePhases { get; private init; } = Array.Empty<string>();
    public string BattleDefeat { get; private init; } = "";
    public IReadOnlyList<string> BattleDeath { get; private init; } = Array.Empty<string>();

    public IReadOnlyList<Chapter> Chapters { get; private init; } = Array.Empty<Chapter>();
    public IReadOnlyList<string> Epilogue { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<Credit> Credits { get; private init; } = Array.Empty<Credit>();
    public IReadOnlyDictionary<string, HeroVoice> Heroes { get; private init; }
        = new Dictionary<string, HeroVoice>();

    /// <summary>
    /// Returns null when the hero id has no entry, despite the non-nullable type.
    /// </summary>
    public HeroVoice VoiceOf(string heroId) =>
        Heroes.GetValueOrDefault(heroId);

    /// <summary>Every line a level's briefing can say, main list first.</summary>
    public string[] BriefingFor(int level, Difficulty difficulty) =>
        [.. Briefings.GetValueOrDefault(level, Array.Empty<string>()),
         .. DifficultyBriefings.GetValueOrDefault((difficulty, level), Array.Empty<string>())];

    /// <summary>
    /// If several interludes share the same After value, only the first in file order is returned.
    /// </summary>
    public Interlude? InterludeAfter(int level) =>
        Interludes.FirstOrDefault(i => i.After == level);

    /// <summary>The index of the chapter a level belongs to, or -1.</summary>
    public int ChapterOf(int level)
    {
        // Bounds are inclusive, so a chapter with levels [1, 5] contains both 1 and 5; if ranges
        // overlap, the earliest chapter wins.
        for (int i = 0; i < Chapters.Count; i++)
            if (level >= Chapters[i].FirstLevel && level <= Chapters[i].LastLevel) return i;
        return -1;
    }

    public static StoryData Parse(string json)
    {
        // The document is disposed when Parse returns, so every value is copied out into strings
        // and arrays before then.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var v = root.GetProperty("villain");
        // A default JsonElement has kind Undefined, so a missing sage section fails the Object
        // checks below and falls back to defaults.
        JsonElement sg = root.TryGetProperty("sage", out var s) ? s : new();

        var briefings = new Dictionary<int, string[]>();
        // Keys must be integer text or int.Parse throws; JSON null items become empty strings, and
        // a repeated key overwrites the earlier one.
        if (root.TryGetProperty("briefings", out var br))
            foreach (var p in br.EnumerateObject())
                briefings[int.Parse(p.Name)] = p.Value.EnumerateArray()
                    .Select(x => x.GetString() ?? "").ToArray();
        var difficultyBriefings = new Dictionary<(Difficulty, int), string[]>();
        // Difficulty names that Enum.TryParse rejects are skipped silently, along with all their
        // levels.
        if (root.TryGetProperty("difficultyBriefings", out var db))
            foreach (var d in db.EnumerateObject())
                if (Enum.TryParse<Difficulty>(d.Name, out var diff))
                    foreach (var p in d.Value.EnumerateObject())
                        difficultyBriefings[(diff, int.Parse(p.Name))] = p.Value.EnumerateArray()
                            .Select(x => x.GetString() ?? "").ToArray();

        // GetProperty throws KeyNotFoundException when this section is missing.
        var b = root.GetProperty("battle");
        // Sage art falls back to "sage" when the section is absent or not an object, or when its
        // art is empty. ToDictionary throws if two heroes share a name.
        return new StoryData
        {
            VillainEnemy = Str(v, "enemy"),
            VillainName = Str(v, "name"),
            VillainTitle = Str(v, "title"),
            SageArt = sg.ValueKind == JsonValueKind.Object && Str(sg, "art") is { Length: > 0 } art ? art : "sage",
            SageName = sg.ValueKind == JsonValueKind.Object ? Str(sg, "name") : "",
            SageTitle = sg.ValueKind == JsonValueKind.Object ? Str(sg, "title") : "",
            Briefings = briefings,
            DifficultyBriefings = difficultyBriefings,
            Heroes = root.TryGetProperty("heroes", out var he)
                ? he.EnumerateObject().ToDictionary(h => h.Name, h => new HeroVoice(
                    Str(h.Value, "lore"), Str(h.Value, "quote"),
                    Lines(h.Value, "start"), Lines(h.Value, "special"),
                    Lines(h.Value, "hurt"), Lines(h.Value, "respawn"),
                    Lines(h.Value, "boss")))
                : new Dictionary<string, HeroVoice>(),
            Interludes = root.GetProperty("interludes").EnumerateArray().Select(i => new Interlude(
                After: i.GetProperty("after").GetInt32(),
                Title: Str(i, "title"),
                Speaker: i.TryGetProperty("speaker", out var sp) ? sp.GetString() : null,
                Narration: Str(i, "narration"),
                Lines: Lines(i, "lines"))).ToArray(),
            BattleIntro = Str(b, "intro"),
            BattleEntrance = Str(b, "entrance"),
            BattlePhases = Lines(b, "phases"),
            BattleDefeat = Str(b, "defeat"),
            BattleDeath = Lines(b, "death"),
            Chapters = root.GetProperty("chapters").EnumerateArray().Select(c =>
            {
                // Levels must be an array of at least two integers giving the first and last
                // level; for example [4, 7] gives FirstLevel 4 and LastLevel 7.
                var lv = c.GetProperty("levels");
                return new Chapter(Str(c, "region"), lv[0].GetInt32(), lv[1].GetInt32(),
                                   Str(c, "title"), Str(c, "intro"), Str(c, "text"));
            }).ToArray(),
            Epilogue = Lines(root, "epilogue"),
            Credits = root.GetProperty("credits").EnumerateArray().Select(c =>
                new Credit(Str(c, "role"), Lines(c, "names"))).ToArray(),
        };
    }

    /// <summary>
    /// TryGetProperty throws when e is not an object, which is why Parse checks the sage element's
    /// kind before passing it in.
    /// </summary>
    internal static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()! : "";
    /// <summary>
    /// A missing or non-array field yields an empty array, and null items become empty strings.
    /// </summary>
    internal static string[] Lines(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Select(x => x.GetString() ?? "").ToArray()
            : Array.Empty<string>();

    public sealed record HeroVoice(string Lore, string Quote,
        string[] Start, string[] Special, string[] Hurt, string[] Respawn,
        string[] Boss);
    /// <summary>
    /// Speaker is null when the field is absent or JSON null, unlike the other text fields, which
    /// default to "".
    /// </summary>
    public sealed record Interlude(int After, string Title, string? Speaker,
        string Narration, string[] Lines);
    public sealed record Chapter(string Region, int FirstLevel, int LastLevel,
        string Title, string Intro, string Text);
    public sealed record Credit(string Role, string[] Names);
}
