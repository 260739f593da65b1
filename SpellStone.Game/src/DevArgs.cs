/*
 * Turns command-line arguments, plus an optional MAP environment variable, into a set of read-only
 * options for reproducing a game state. Parse reads MAP first, then hands each argument to Apply
 * in order, so later flags overwrite earlier ones and the environment. Malformed values of the
 * caught exception kinds only produce a warning, and that flag is skipped. After every argument is
 * read, a shot named guardian or perfect-guardian also turns on the matching achievement preview.
 * The map's hero letter stays an index until ResolveHero is called with the loaded roster.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using SpellStone.Meta;
using SpellStone.Sim.Data;

namespace SpellStone.Game;

/// Command-line options, so the visible state can be reproduced without clicking.
///   godot -- --level=8 --seconds=40 --shot=summons --out=user://shot.png --size=1270x720 --ppt=3
///   godot -- --level=8 --saves=user://_dev/solo
///   godot -- --map=8a
///   godot -- --map=start-bare
///   godot -- --map=12B
///   godot -- --map=final --villain-demo
///   godot -- --malgrim-cutscenes
public sealed class DevArgs
{
    public bool MalgrimCutscenes { get; private set; }
    public AchievementKind? AchievementPreview { get; private set; }
    public string? Shot { get; private set; }
    public string ShotOut { get; private set; } = "user://shot.png";
    public Vector2I? Size { get; private set; }
    public float PixelsPerPoint { get; private set; }
    public string? SaveDir { get; private set; }
    public int Level { get; private set; } = 1;
    public float BattleSeconds { get; private set; } = 40f;
    public float After { get; private set; } = 3f;
    public int Progress { get; private set; }
    public Difficulty Difficulty { get; private set; } = Difficulty.Normal;
    public string? Hero { get; private set; }
    public int HeroLetter { get; private set; } = -1;
    public int Frames { get; private set; }

    public int Map { get; private set; }
    public Mission Mission { get; private set; }
    public bool VillainDemo { get; private set; }

    public static DevArgs Parse(string[] args)
    {
        var d = new DevArgs();
        // MAP is applied before the arguments, so a --map flag still overrides it.
        var map = System.Environment.GetEnvironmentVariable("MAP");
        if (!string.IsNullOrEmpty(map)) d.ParseMap(map);
        foreach (var raw in args)
        {
            var eq = raw.IndexOf('=');
            // Splits at the first '=' only, so "--out=a=b" gives key "--out" and value "a=b". A
            // bare flag such as "--villain-demo" gets an empty value.
            var (key, value) = eq < 0 ? (raw, "") : (raw[..eq], raw[(eq + 1)..]);
            // Keys matching no case fall through Apply's switch and are ignored. Exceptions
            // outside the listed types still propagate out of Parse.
            try { d.Apply(key, value); }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException or IndexOutOfRangeException)
            {  // a typo'd flag may not crash the app
                GD.PushWarning($"Ignoring {raw}: {ex.Message}");
            }
        }
        // Visible, named CLI flags remain the only supported preview mechanics.
        if (d.Shot is "guardian" or "perfect-guardian")
            d.AchievementPreview = d.Shot == "guardian"
                ? AchievementKind.Guardian : AchievementKind.PerfectGuardian;
        return d;
    }

    private void Apply(string k, string v)
    {
        switch (k)
        {
            // With no value, Level keeps whatever an earlier flag or MAP set.
            case "--malgrim-cutscenes": MalgrimCutscenes = true; if (v.Length > 0) Level = int.Parse(v); break;
            case "--achievement":
                AchievementPreview = v switch
                {
                    "guardian" => AchievementKind.Guardian,
                    "perfect-guardian" => AchievementKind.PerfectGuardian,
                    _ => throw new ArgumentException("Use guardian or perfect-guardian") };
                break;
            case "--shot": Shot = v; break;
            case "--out": ShotOut = v; break;
            // "1270x720" gives (1270, 720). A value without 'x' throws IndexOutOfRangeException,
            // which Parse turns into a warning.
            case "--size": { var p = v.Split('x'); Size = new Vector2I(int.Parse(p[0]), int.Parse(p[1])); break; }
            // The invariant culture makes "3.5" parse the same under any system locale.
            case "--ppt": PixelsPerPoint = float.Parse(v, CultureInfo.InvariantCulture); break;
            case "--saves": SaveDir = v; break;
            case "--level": Level = int.Parse(v); break;
            case "--seconds": BattleSeconds = float.Parse(v, CultureInfo.InvariantCulture); break;
            case "--progress": Progress = int.Parse(v); break;
            case "--hero": Hero = v; break;
            case "--frames": Frames = int.Parse(v); break;
            case "--map": ParseMap(v); break;
            // Both Level and Map become int.MaxValue. A --level or --map flag that comes later
            // replaces them, so the order of flags matters.
            case "--villain-demo": VillainDemo = true; Level = Map = int.MaxValue; break;
            case "--mission": Mission = Enum.Parse<Mission>(v, ignoreCase: true); break;
            case "--difficulty": Difficulty = Enum.Parse<Difficulty>(v, ignoreCase: true); break;
            case "--after": After = float.Parse(v, CultureInfo.InvariantCulture); break;
        }
    }

    public bool StartBare { get; private set; }

    private void ParseMap(string value)
    {
        if (value.Trim().Equals("start-bare", StringComparison.OrdinalIgnoreCase))
        { StartBare = true; return; }
        // "8", "8a", "13B"; the letter picks a hero from the roster.
        var digits = new string(value.TakeWhile(char.IsDigit).ToArray());
        // A value with no leading digits, such as "final", leaves Map, Level and HeroLetter
        // unchanged.
        if (!int.TryParse(digits, out var n)) return;
        Map = n; Level = n;
        var letter = value[digits.Length..].Trim().ToUpperInvariant();
        // "12B" gives digits "12", letter "B" and HeroLetter 1. An empty or non-letter suffix
        // gives -1.
        HeroLetter = letter.Length > 0 && letter[0] is >= 'A' and <= 'Z' ? letter[0] - 'A' : -1;
    }

    /// `--map 12B` picks the roster's second hero. Call once the roster is loaded.
    public void ResolveHero(IReadOnlyList<string> roster)
    {
        // An explicit --hero wins. The index is clamped to the last roster entry, so "8Z" with
        // three heroes picks the third.
        if (Map > 0 && HeroLetter >= 0 && Hero == null)
            Hero = roster[Math.Min(HeroLetter, roster.Count - 1)];
    }
}
