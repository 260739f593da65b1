using Godot;
using System;
using System.Collections.Generic;
using SpellStone.Game.Ui;
using SpellStone.Sim;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Battle;

public partial class BattleScreen : Node2D, IBackHandler
{
    private readonly RandomNumberGenerator barkRng = new();
    private readonly HashSet<int> bossIds = new();

    private readonly Dictionary<int, CharacterView> enemyViews = new();
    private readonly Dictionary<int, CharacterView> unitViews = new();
    private readonly Dictionary<int, TowerView> towerViews = new();
    private readonly Dictionary<int, ProjectileView> projectileViews = new();
    private readonly Dictionary<int, AreaView> areaViews = new();
    private readonly HashSet<int> leaked = new();
    private readonly HashSet<int> seenIds = new();
    private SpotView[] spotViews = Array.Empty<SpotView>();
    private readonly RandomNumberGenerator rng = new();
    /// <summary>
    /// Starts at 1, normal speed.
    /// </summary>
    private int speed = 1;
    private string armId = "";
    /// <summary>
    /// Squad.None marks that no squad is selected; holdSpot uses -1 the same way to mean no spot is
    /// held.
    /// </summary>
    private Squad selected = Squad.None;
    private readonly List<Node2D> squadRings = new();
    private int holdSpot = -1;

    private static readonly float[] DemoFireballs = { 3.3f, 4.6f, 5.9f };

    // intro cards -- each new enemy's first appearance gets a card. One at a time.
    private readonly Queue<(string kicker, string name, string description, string art, EnemyDef enemy, bool picture)> introCards = new();
    /// <summary>
    /// Lists the enemy ids that have already had a card, so an enemy that comes back does not queue a
    /// second one.
    /// </summary>
    private readonly HashSet<string> introsShown = new();

    private List<string> showcaseEnemies = new();

    /// <summary>
    /// Stays at -1 until a villain's id is known, so a check against -1 means there is no villain
    /// yet.
    /// </summary>
    private int villainId = -1;

    /// <summary>
    /// Maps a build spot to the tick value its tower menu stays locked until. A spot that has no entry
    /// here is not locked.
    /// </summary>
    private readonly Dictionary<int, ulong> menuLockedUntil = new();

    private readonly partial record struct Squad(int Spot, int Summons)
    {
        /// <summary>No squad: no tower spot and no summon squad number.</summary>
        public static Squad None => new(-1, 0);
        public bool IsNone => Spot < 0 && Summons <= 0;

        /// <summary>A barracks squad holds its tower's soldiers; a summon squad, the summons
        /// carrying its number.</summary>
        public bool Has(Unit unit) => Summons > 0
            ? unit.Kind == UnitKind.Summon && unit.Squad == Summons
            : Spot >= 0 && unit.Kind == UnitKind.Soldier && unit.Owner?.Spot == Spot;
    }
}
