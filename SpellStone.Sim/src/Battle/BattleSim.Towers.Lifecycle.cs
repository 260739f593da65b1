using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Sim.Battle;

public sealed partial class BattleSim
{
  // ---- Building --------------------------------------------------------------

  /// <summary>Whether the sim still takes commands — i.e. the battle has not ended.</summary>
  private bool Accepting => State == BattleState.Running;

  public bool Build(int spot, string towerId)
  {
    // Building is refused on an occupied or out-of-range spot, or once the battle has ended.
    if (!Accepting || spot < 0 || spot >= Spots.Length || Spots[spot] != null)
      return false;
    if (!TowerAllowed(towerId) || !Catalog.Towers.TryGetValue(towerId, out var def))
      return false;
    int cost = CostOf(def, 0);
    if (cost > Gold)
      return false;

    Gold -= cost;
    var t = new Tower
    {
      Id = NewId(),
      Spot = spot,
      Pos = SpotPositions[spot],
      Def = def,
      Tier = 0,
      Spent = cost,
      Cooldown = 0.3f,
    };
    Spots[spot] = t;

    if (def.Category == TowerCategory.Troops)
    {
      t.Rally = DefaultRally(spot);
      SpawnSoldiers(t);
    }

    towersBuilt[def.Id] = towersBuilt.GetValueOrDefault(def.Id) + 1;
    Emit(BattleEventType.TowerBuilt, t.Id, t.Pos.X, t.Pos.Y, id2: spot);
    return true;
  }

  public bool Upgrade(int spot)
  {
    if (!Accepting || !CanUpgradeTier(spot))
      return false;
    var t = Spots[spot]!;
    // Frozen towers cannot be upgraded.
    if (t.Frozen)
      return false;
    int cost = CostOf(t.Def, t.Tier + 1);
    if (cost > Gold)
      return false;

    Gold -= cost;
    t.Spent += cost;
    t.Tier++;

    // Troop towers replace their squad at the higher tier.
    if (t.Def.Category == TowerCategory.Troops)
    {
      // The old squad is removed outright and a fresh one spawns at full health.
      foreach (var u in t.Soldiers)
      {
        ReleaseUnit(u);
        u.Target = null;
        u.Active = false;
        Emit(BattleEventType.UnitRemoved, u.Id, u.Pos.X, u.Pos.Y, flag: true);
      }
      t.Soldiers.Clear();
      SpawnSoldiers(t);
    }

    upgradesBought++;
    Emit(BattleEventType.TowerUpgraded, t.Id, t.Pos.X, t.Pos.Y, t.Tier, id2: spot);
    return true;
  }

  private void SpawnSoldiers(Tower tower)
  {
    var tier = tower.TierDef;
    for (int i = 0; i < tier.SoldierCount; i++)
    {
      var u = RentUnit(UnitKind.Soldier, tower.Def.Id, tower.Pos);
      u.Owner = tower;
      u.Slot = i;
      // Slots beyond four reuse the formation offsets.
      u.Home = tower.Rally + Formation[i % Formation.Length];
      ApplySoldierStats(u, tower, fullHeal: true);
      tower.Soldiers.Add(u);
      Emit(BattleEventType.UnitSpawned, u.Id, u.Pos.X, u.Pos.Y);
    }
  }

  /// <summary>Sell for 60% of cumulative spend, full refund before the first wave launches.</summary>
  public bool Sell(int spot)
  {
    if (!Accepting)
      return false;
    var t = TowerAt(spot);
    // Frozen towers cannot be sold; they must thaw first.
    if (t == null || t.Frozen)
      return false;

    Gold += SellValue(spot);
    RemoveTower(t);
    Emit(BattleEventType.TowerSold, t.Id, t.Pos.X, t.Pos.Y, id2: spot);
    return true;
  }

  private void RemoveTower(Tower t, bool instant = false)
  {
    foreach (var u in t.Soldiers)
    {
      ReleaseUnit(u);
      u.Target = null;
      u.Active = false;
      // An instant removal tells the client to skip the soldiers' death animation.
      Emit(BattleEventType.UnitRemoved, u.Id, u.Pos.X, u.Pos.Y, flag: instant);
    }
    t.Soldiers.Clear();
    // Only the spot is cleared; the Tower object keeps its fields for events that follow.
    Spots[t.Spot] = null;
  }

  /// <summary>Tap a chilled tower to shatter the ice early.</summary>
  public bool TapTower(int spot)
  {
    if (!Accepting) return false;
    var t = TowerAt(spot);
    // Taps only work during a chill; a frozen tower needs Thaw.
    if (t == null || !t.Chilling) return false;

    t.ChillTaps++;
    // The first event field carries the taps needed, not the tower id.
    Emit(BattleEventType.TowerTapped, t.ChillTapsNeeded, t.Pos.X, t.Pos.Y, t.ChillTaps, id2: spot);
    if (t.ChillTaps < t.ChillTapsNeeded) return true;

    // Shattered: lift the chill now and start the grace period before the next one.
    t.ChillTime = 0f;
    t.ChillImmune = Rules.ChillImmunity;
    Emit(BattleEventType.TowerUnchilled, t.Id, t.Pos.X, t.Pos.Y, id2: spot);
    return true;
  }

  /// <summary>What it costs to thaw a frozen tower outright — 20% of what it cost.</summary>
  public int ThawCost(int spot)
  {
    var t = TowerAt(spot);
    // Rounded down to a multiple of 10, never below 10.
    return t != null && t.Frozen ? Math.Max(10, (int)(t.Spent * Rules.ThawShare) / 10 * 10) : 0;
  }

  public bool Thaw(int spot)
  {
    if (!Accepting) return false;
    var t = TowerAt(spot);
    if (t == null || !t.Frozen) return false;
    int cost = ThawCost(spot);
    if (cost > Gold) return false;

    Gold -= cost;
    ThawTower(t, cost);
    return true;
  }

  // ---- Troop towers ----------------------------------------------------------

  /// <summary>Where a new troop tower's soldiers wait: the spot's own rally point if it has one, else the nearest road, within reach.</summary>
  private Vec2 DefaultRally(int spot)
  {
    var s = Level.BuildSpots[spot];
    // A rally pattern of exactly two numbers in the spot data wins over the road search.
    if (s.Rally is [_, _]) return s.Rally.ToVec2();
    var center = SpotPositions[spot];
    var best = center;
    float bestDist = float.MaxValue;
    for (int i = 0; i < Paths.Length; i++)
    {
      if (PathDefs[i].Flying) continue;
      var line = Paths[i];
      // Flying paths are skipped; the nearest point on each ground path is compared.
      var onRoad = line.Sample(line.Project(center));
      float d = Vec2.Distance(onRoad, center);
      if (d < bestDist) { bestDist = d; best = onRoad; }
    }
    var offset = best - center;
    // The chosen road point is pulled in to 320 of the spot if it is farther.
    return offset.Length > Rules.RallyMaxDistance ? center + offset.Normalized() * Rules.RallyMaxDistance : best;
  }

  /// <summary>Where a tap would put a troop tower's rally point: kept on the field and within the tower's reach.</summary>
  public Vec2 RallyPoint(int spot, Vec2 tap)
  {
    var t = TowerAt(spot);
    tap = InField(tap);
    if (t == null) return tap;
    var d = tap - t.Pos;
    return d.Length > Rules.RallyMaxDistance ? t.Pos + d.Normalized() * Rules.RallyMaxDistance : tap;
  }

  /// <summary>Keep a point where soldiers can stand.</summary>
  private static Vec2 InField(Vec2 p) => new(Math.Clamp(p.X, 384f, 2944f), Math.Clamp(p.Y, 240f, 1680f));

  /// <summary>The nearest point of a ground path to a tap, within a distance of a centre.</summary>
  private Vec2? NearestRoad(Vec2 tap, Vec2 center, float maxDistance)
  {
    Vec2? best = null;
    float bestDist = float.MaxValue;
    for (int i = 0; i < Paths.Length; i++)
    {
      if (PathDefs[i].Flying) continue;
      var line = Paths[i];
      // This searches every 8 px and keeps only points within maxDistance of center; null if none
      // qualify.
      for (float s = 0f; s <= line.Length; s += 8f)
      {
        var p = line.Sample(s);
        if (Vec2.Distance(p, center) > maxDistance) continue;
        float d = Vec2.DistanceSquared(p, tap);
        if (d >= bestDist) continue;
        bestDist = d; best = p;
      }
    }
    return best;
  }

  /// <summary>
  /// Move a summon squad: every unit of that squad goes to the tapped point, holding formation on it.
  /// </summary>
  public bool MoveSummons(int squad, Vec2 tap, out Vec2 pos)
  {
    pos = InField(tap);
    // Squads start at 1; zero or below is never a squad.
    if (!Accepting || squad <= 0) return false;
    bool moved = false;
    foreach (var u in Units)
    {
      if (!u.Active || u.Kind != UnitKind.Summon || u.Squad != squad) continue;
      ReleaseUnit(u);
      u.Target = null;
      u.Home = pos + Formation[u.Slot % Formation.Length] * 1.2f;
      moved = true;
    }
    return moved;
  }

  /// <summary>Place a troop tower's rally point, kept within the tower's reach.</summary>
  public bool SetRally(int spot, Vec2 pos)
  {
    if (!Accepting) return false;
    var t = TowerAt(spot);
    if (t == null || t.Def.Category != TowerCategory.Troops) return false;
    var d = pos - t.Pos;
    // The same 320 cap as RallyPoint, but without the field clamp.
    if (d.Length > Rules.RallyMaxDistance) pos = t.Pos + d.Normalized() * Rules.RallyMaxDistance;
    t.Rally = pos;
    foreach (var u in t.Soldiers)
    {
      ReleaseUnit(u);
      u.Target = null;
      u.Home = pos + Formation[u.Slot % Formation.Length];
    }
    Emit(BattleEventType.RallyMoved, t.Id, pos.X, pos.Y, id2: spot);
    return true;
  }

  /// <summary>Send the hero to a point on the field.</summary>
  public bool MoveHero(Vec2 pos)
  {
    var h = Hero;
    if (!Accepting || h == null || h.Dead) return false;
    pos = InField(pos);
    // Blocks are dropped first, so pinned enemies walk on when the hero leaves.
    ReleaseUnit(h);
    h.Target = null;
    h.Moving = true;
    h.MoveTarget = pos;
    return true;
  }

  /// <summary>
  /// Mid-leap the special cannot be cast again.
  /// </summary>
  public bool CanUseHeroSpecial => Accepting && Hero is { Dead: false } h && h.SpecialCd <= 0f && !h.Leaping;

  /// <summary>
  /// Whether the hero's special is aimed at a target — the client draws the aim cursor for these.
  /// Only the self-cast Bulwark lands on the hero itself.
  /// </summary>
  public bool HeroSpecialTargeted => Hero?.Hero is { } h && h.Special.Kind != HeroSpecialKind.Bulwark;

  /// <summary>A hero's search radius when there is no tap to aim with.</summary>
  public float HeroSpecialReach => Hero == null ? 0f : MathF.Max(Hero.RangedRange, Rules.SoldierEngageRadius) * 1.6f;

  /// <summary>Cast the hero's signature. Targeted ones take a tap position; self-cast ones ignore it.</summary>
  public bool HeroSpecial(Vec2? target = null)
  {
    var h = Hero;
    if (!CanUseHeroSpecial || h?.Hero == null) return false;
    var spec = h.Hero.Special;
    float p = Mods.HeroSpecialPower;

    if (spec.Kind == HeroSpecialKind.Bulwark)
    {
      // Bulwark uses the fixed 1.5 s stun, halved for bosses; its duration scales with power, the
      // stun does not.
      h.BulwarkTime = spec.Duration * p;
      h.DamageReduction = spec.DamageReduction;
      h.Moving = false;
      h.Home = h.Pos;                                 // Holds its current post.
      float r2 = spec.Radius * spec.Radius;
      foreach (var e in Enemies)
      {
        if (!e.Alive || e.Flying || Vec2.DistanceSquared(e.Pos, h.Pos) > r2) continue;
        e.StunTime = MathF.Max(e.StunTime, BulwarkStun * (e.Def.Boss ? 0.5f : 1f));
      }
      BlockExtra(h);
      heroSpecialsUsed++;
      Emit(BattleEventType.HeroSpecial, h.Id, h.Pos.X, h.Pos.Y, spec.Radius, flag: true);
      h.SpecialCd = h.SpecialCooldown;
      return true;
    }

    // Targeted casts: prefer the tapped position, then the farthest-along enemy in the hero's reach.
    bool groundOnly = spec.Kind is HeroSpecialKind.Leap or HeroSpecialKind.Treants;
    Vec2 center;
    if (target.HasValue) center = target.Value;
    else if (FindFirst(h.Pos, HeroSpecialReach, air: !groundOnly, ground: true) is { } e) center = e.Pos;
    else return false;

    var from = h.Pos;
    switch (spec.Kind)
    {
      case HeroSpecialKind.Volley:        // An arrow rain that keeps falling.
        // Total damage spreads over the duration: 300 over 5 s is 60 dps.
        AddArea(AreaKind.ArrowRain, center, spec.Radius, spec.Damage * p / spec.Duration,
          DamageType.Arrow, hitsAir: true, duration: spec.Duration);
        break;
      case HeroSpecialKind.FlamePillar:   // Burning column.
        AddArea(AreaKind.FlamePillar, center, spec.Radius, spec.Damage * p / spec.Duration,
          DamageType.Fire, hitsAir: true, duration: spec.Duration);
        break;
      case HeroSpecialKind.FrostNova:     // Freeze burst.
      {
        float r2 = spec.Radius * spec.Radius;
        foreach (var e in Enemies)
        {
          if (!e.Alive || Vec2.DistanceSquared(e.Pos, center) > r2) continue;
          DamageEnemy(e, spec.Damage * p, DamageType.Frost);
          // Frost Nova freezes flying enemies too, unlike the Leap and Bulwark stuns.
          if (e.Alive) e.FreezeTime = MathF.Max(e.FreezeTime, spec.Duration * (e.Def.Boss ? 0.5f : 1f));
        }
        AddArea(AreaKind.Frost, center, spec.Radius, 0f, DamageType.Frost, hitsAir: true, duration: spec.Duration);
        break;
      }
      case HeroSpecialKind.Sanctuary:     // Healing zone.
      {
        var zone = AddArea(AreaKind.Sanctuary, center, spec.Radius, spec.Damage * p / spec.Duration,
          DamageType.Pure, hitsAir: true, duration: spec.Duration);
        zone.Heal = spec.Heal * p;
        break;
      }
      case HeroSpecialKind.Leap:          // Leap to the target; stun and damage on landing.
        center = ClampToField(center);
        ReleaseUnit(h);                                   // Drop out of the melee that pinned it.
        h.Target = null;
        h.Moving = false;
        h.LeapFrom = h.Pos;
        h.MoveTarget = h.LeapTo = center;
        h.LeapTime = 0f;
        // Damage waits for LandLeap; the leap takes a fixed 0.55 s.
        h.LeapDuration = LeapSeconds;
        break;
      case HeroSpecialKind.Flurry:        // Blink, then strike up to Count nearby foes.
      {
        center = ClampToField(center);
        ReleaseUnit(h);
        h.Target = null;
        h.Moving = false;
        h.Pos = h.Home = h.PrevPos = h.MoveTarget = center;
        float fr2 = spec.Radius * spec.Radius;
        int struck = 0;
        while (struck < spec.Count)
        {
          Enemy? next = null;
          float bestD = fr2;
          foreach (var e in Enemies)
          {
            // Marking an enemy with this tick stops it from being struck twice in one Flurry; each
            // strike goes to the nearest one left.
            if (!e.Alive || e.SlashedTick == Tick) continue;
            float d = Vec2.DistanceSquared(e.Pos, center);
            if (d <= bestD) { bestD = d; next = e; }
          }
          if (next == null) break;                            // Nothing left in reach.
          next.SlashedTick = Tick;
          Emit(BattleEventType.HeroSlash, h.Id, next.Pos.X, next.Pos.Y, struck);
          DamageEnemy(next, spec.Damage * p, DamageType.Melee);
          struck++;
        }
        break;
      }
      case HeroSpecialKind.Treants:       // Summoned fighters on the nearest road.
        // A point with no ground path in range stays where it was tapped.
        center = NearestRoad(center, center, float.MaxValue) ?? center;
        // Each cast takes a new squad number, shared with the powerup summons.
        int squad = ++summonSquads;
        for (int i = 0; i < spec.Count; i++)
        {
          var u = RentUnit(UnitKind.Summon, "treant", center + Formation[i % Formation.Length] * 1.3f);
          u.Home = u.Pos;
          u.Squad = squad;
          u.Slot = i;
          u.MaxHp = u.Hp = spec.SummonHp * p;
          u.Damage = spec.Damage * p;
          u.Interval = 1.3f;
          u.Armor = spec.SummonArmor;
          u.Speed = 120f;
          u.Ttl = spec.Duration;
          Emit(BattleEventType.UnitSpawned, u.Id, u.Pos.X, u.Pos.Y);
        }
        break;
    }

    heroSpecialsUsed++;
    Emit(BattleEventType.HeroSpecial, h.Id, center.X, center.Y, spec.Radius, x2: from.X, y2: from.Y);
    h.SpecialCd = h.SpecialCooldown;
    return true;
  }

  /// <summary>Keep a point where a hero can stand.</summary>
  private static Vec2 ClampToField(Vec2 p) => new(Math.Clamp(p.X, 384f, 2944f), Math.Clamp(p.Y, 240f, 1680f));

  /// <summary>End a hero leap: drop it on the target, damage and stun the ring around it.</summary>
  private void LandLeap(Unit h)
  {
    var spec = h.Hero!.Special;
    float p = Mods.HeroSpecialPower;
    h.LeapDuration = h.LeapTime = 0f;
    h.Pos = h.Home = h.LeapTo;
    float r2 = spec.Radius * spec.Radius;
    foreach (var e in Enemies)
    {
      if (!e.Alive || e.Flying || Vec2.DistanceSquared(e.Pos, h.Pos) > r2) continue;
      DamageEnemy(e, spec.Damage * p, DamageType.Blast);
      if (e.Alive) e.StunTime = MathF.Max(e.StunTime, spec.Duration * (e.Def.Boss ? 0.5f : 1f));
    }
    BlockExtra(h);
    Emit(BattleEventType.HeroLanded, h.Id, h.Pos.X, h.Pos.Y, spec.Radius, flag: true);
  }
}
