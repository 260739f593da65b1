/*
 * Defines the per-slot summary record and the slot state and achievement enums. A summary defaults
 * to the Ok state with no achievement.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using SpellStone.Sim.Data;

namespace SpellStone.Meta
{
    public sealed record SlotSummary(int Slot, Difficulty Difficulty, int LevelsCompleted, int Stars, int MaxStars,
        int Gems, string HeroId, DateTime LastPlayedUtc, double PlaySeconds, SlotState State = SlotState.Ok, AchievementKind? Achievement = null);
    public enum AchievementKind { Guardian, PerfectGuardian }
    public enum SlotState { Empty, Ok, Recovered, Damaged, Newer }
}
