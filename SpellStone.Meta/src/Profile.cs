/*
 * Persistent save data for one slot, plus separate global settings. A Profile holds its version,
 * timing, gems, per-level progress keyed by level index, upgrade ranks, hero progress, inventory,
 * marker sets and a WarRecord of battle statistics. The achievement rules read Level(...) for
 * completion, Heroic and Onslaught wins and stars. They store earned and acknowledged markers in
 * Flags and add their gems to Gems. Level never inserts into Levels, while Hero creates and stores
 * an entry on first access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpellStone.Sim.Data;

namespace SpellStone.Meta;

/// <summary>A persistent save slot. Version is stored with it.</summary>
public sealed class Profile
{
    /// <summary>
    /// A newly constructed Profile starts at CurrentVersion (2); any other value comes only from
    /// assigning the property afterwards.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;
    public const int CurrentVersion = 2;
    public DateTime CreatedUtc { get; set; }
    public DateTime LastPlayedUtc { get; set; }
    public double PlaySeconds { get; set; }
    public int Gems { get; set; }
    public Difficulty Difficulty { get; set; } = Difficulty.Normal;
    /// <summary>Reveals owed at the next campaign entry.</summary>
    public int PendingReveal { get; set; }

    public Dictionary<int, LevelProgress> Levels { get; set; } = [];
    public Dictionary<UpgradeLine, int> Upgrades { get; set; } = [];
    public string SelectedHero { get; set; } = "";
    public Dictionary<string, HeroProgress> Heroes { get; set; } = [];
    /// <summary>Usable powerups/consumables owned.</summary>
    public Dictionary<string, int> Inventory { get; set; } = [];
    public HashSet<string> Seen { get; set; } = [];
    /// <summary>Persistent markers, earned and acknowledged achievements among them.</summary>
    public HashSet<string> Flags { get; set; } = [];
    public HashSet<string> NewHeroes { get; set; } = [];
    public WarRecord Record { get; set; } = new();

    /// <summary>
    /// An unplayed index gets the shared LevelProgress.None (all zero and false), which is not
    /// added to Levels. Code that records progress must put its own LevelProgress into Levels.
    /// </summary>
    public LevelProgress Level(int index) =>
        Levels.TryGetValue(index, out var p) ? p : LevelProgress.None;

    public HeroProgress Hero(string id)
    {
        // A missing hero is created and stored here, so even a read through Hero adds an entry to
        // Heroes, unlike Level.
        if (!Heroes.TryGetValue(id, out var h)) Heroes[id] = h = new HeroProgress();
        return h;
    }
}

public sealed class LevelProgress
{
    public bool Completed { get; set; }
    public int Stars { get; set; }
    public int BestLives { get; set; }
    public int Plays { get; set; }
    public int Wins { get; set; }
    public bool HeroicWon { get; set; }
    public bool OnslaughtWon { get; set; }
    /// <summary>
    /// One instance is returned for every index missing from Levels, so all unplayed levels share
    /// it.
    /// </summary>
    public static readonly LevelProgress None = new();
}

/// <summary>The War Record: the campaign's memory of its battles.</summary>
public sealed class WarRecord
{
    public DateTime? Since { get; set; }
    public int Battles { get; set; }
    public int Victories { get; set; }
    public double BattleSeconds { get; set; }
    public int Upgrades { get; set; }

    public Dictionary<string, int> Kills { get; set; } = [];
    /// <summary>
    /// Sums the count for every kill kind; an empty Kills gives 0.
    /// </summary>
    public int TotalKills => Kills.Values.Sum();
    public Dictionary<string, int> TowersBuilt { get; set; } = [];
    public int PowerupsCast { get; set; }
    public int HeroSpecials { get; set; }
    public int ConsumablesUsed { get; set; }
    public long GoldEarned { get; set; }
    public int LivesLost { get; set; }
    /// <summary>Fewest lives left in any victory; int.MaxValue until one is won.</summary>
    public int ClosestCallLives { get; set; } = int.MaxValue;
    public int ClosestCallLevel { get; set; }
    public double LongestBattle { get; set; }
    public int LongestBattleLevel { get; set; }
    public int BloodiestKills { get; set; }
    public int BloodiestLevel { get; set; }
    public Dictionary<string, int> HeroBattles { get; set; } = [];
}

/// <summary>One hero's persistent progression: XP and per-attribute training.</summary>
public sealed class HeroProgress
{
    public Dictionary<HeroAttribute, int> Training { get; set; } = [];
    /// <summary>
    /// An untrained attribute reads as rank 0 without adding an entry to Training.
    /// </summary>
    public int Rank(HeroAttribute attr) => Training.TryGetValue(attr, out var r) ? r : 0;
    /// <summary>Experience earned.</summary>
    public int Xp { get; set; }
}

/// <summary>Global settings.</summary>
public sealed class Settings
{
    public bool Music { get; set; } = true;
    public bool Sfx { get; set; } = true;
    public float MusicVolume { get; set; } = 0.8f;
    public float SfxVolume { get; set; } = 0.9f;
    public bool Haptics { get; set; } = true;
    public bool DamageNumbers { get; set; }
    public bool ReducedMotion { get; set; }
    public bool ShowTowerInfo { get; set; } = true;
    public bool HoldToDefrost { get; set; }
    public bool Fullscreen { get; set; } = true;
    public bool VSync { get; set; } = true;
    public int LastSlot { get; set; } = -1;
}
