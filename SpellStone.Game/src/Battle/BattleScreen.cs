using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using SpellStone.Game.Story;
using SpellStone.Game.Ui;
using SpellStone.Meta;
using SpellStone.Game.Dev;
using SpellStone.Sim;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Battle;

/// <summary>
/// The battlefield. Owns the PanZoom camera, builds one <see cref="BattleSim"/> per
/// the current <see cref="Profile"/>/<see cref="LevelDef"/>, turns raw touches and
/// drags into higher-level player intents, and steps the simulation at a fixed 60 Hz.
/// The visual layer never touches simulation state beyond reading the sim's public
/// objects each frame.
/// </summary>
public partial class BattleScreen : Node2D, IBackHandler
{
    // --- bark bubbles ------------------------------------------------------
    Control bark;
    PanelContainer barkPanel;
    Polygon2D barkTail;
    float barkTime, barkCooldown;  bool hurtSaid;
    StoryData.HeroVoice Voice => sim.Hero != null ? App.I.Story.VoiceOf(sim.Loadout.HeroId ?? profile.SelectedHero) : null;
    void Bark(string[] lines, bool force = false)
    {
        // A bark needs a living hero to anchor to; an empty or null line set would make
        // RandiRange(0, -1) meaningless, so both bail out before any node is built.
        if (lines == null || lines.Length == 0 || sim.Hero is not { Dead: false }) return;
        // While the demo bot drives a fixture shot, barks stay quiet so they do not clutter the
        // frame; only the "special" shot lets them through.
        if (demoBot != null && App.I.Dev.Shot != "special") return;
        // The cooldown gates unforced barks only; force lets a scripted line replace a bubble that
        // is still up.
        if (barkCooldown > 0 && !force) return;
        // Only one bubble exists at a time: the previous one is freed before its replacement is
        // built.
        bark?.QueueFree();
        bark = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Theme = UiKit.Theme };
        barkPanel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        var style = UiKit.Flat(new Color(1f, 0.98f, 0.92f), UiKit.Ink, 3, 16); style.ContentMarginLeft = style.ContentMarginRight = 14; style.ContentMarginTop = style.ContentMarginBottom = 6;
        barkPanel.AddThemeStyleboxOverride("panel", style);
        barkPanel.AddChild(UiKit.Label(lines[barkRng.RandiRange(0, lines.Length - 1)], 24, UiKit.Ink, UiKit.HeavyFont));
        barkTail = new Polygon2D { Polygon = new[] { new Vector2(-11, -3), new Vector2(11, -3), new Vector2(0, 14) }, Color = UiKit.Ink };
        barkTail.AddChild(new Polygon2D { Polygon = new[] { new Vector2(-7.5f, -6), new Vector2(7.5f, -6), new Vector2(0, 8.5f) }, Color = new Color(1f, 0.98f, 0.92f) });
        // Index 0 puts the bubble behind every other HUD child, so panels and buttons stay on top
        // of it.
        bark.AddChild(barkPanel); bark.AddChild(barkTail); hudLayer.AddChild(bark); hudLayer.MoveChild(bark, 0);
        // The bubble shows for 2.6 s, and no unforced bark can follow for 7 s, which leaves at
        // least 4.4 s of quiet after it fades.
        barkTime = 2.6f; barkCooldown = 7;
        bark.Modulate = Colors.Transparent; bark.CreateTween().TweenProperty(bark, "modulate:a", 1, 0.15f);
    }
    void UpdateBarks(float dt)
    {
        // The cooldown keeps falling below zero while idle; Bark only checks whether it is above
        // zero, so a negative value is harmless.
        barkCooldown -= dt;
        var h = sim.Hero;
        if (h != null)
        {
            // Hysteresis: the hurt line fires once when HP drops below 30% and rearms only after
            // HP climbs back above 70%. With MaxHp 200 that is below 60 to fire and above 140 to
            // rearm, so hovering near 60 cannot spam it. It waits out a running bark cooldown
            // rather than being spent on a bark that the cooldown would drop.
            if (!h.Dead && h.Hp < h.MaxHp * 0.3f && !hurtSaid && barkCooldown <= 0) { hurtSaid = true; Bark(Voice?.Hurt); }
            else if (h.Hp > h.MaxHp * 0.7f) hurtSaid = false;
        }
        if (bark == null) return;
        barkTime -= dt;
        // The hero can die or vanish while a bubble is up, so the bubble is dismissed early rather
        // than tracking a body that is gone.
        if (sim.Hero == null || sim.Hero.Dead || barkTime <= 0)
        {
            // The field is cleared before the fade so a new Bark in the next 0.25 s builds a fresh
            // bubble instead of freeing this one mid-tween.
            var dying = bark; bark = null;
            var tw = dying.CreateTween(); tw.TweenProperty(dying, "modulate:a", 0, 0.25f); tw.TweenCallback(Callable.From(dying.QueueFree));
            return;
        }
        // The bubble follows the hero every frame in screen space, anchored 120 world units above
        // the hero's position, so it tracks panning and zooming.
        var p = cam.WorldToScreen(new Vector2(sim.Hero.Pos.X, sim.Hero.Pos.Y - 120));
        var size = barkPanel.Size;
        // The panel is centered horizontally, and its bottom sits 14 px above the anchor, matching
        // the 14 px tail height so the tail tip lands on the anchor.
        bark.Position = p - new Vector2(size.X / 2, size.Y + 14);
        barkTail.Position = new Vector2(size.X / 2, size.Y);
    }

    // --- sim + views -------------------------------------------------------
    BattleSim sim;
    LevelDef level;
    Profile profile;
    PanZoomCamera cam;
    Node2D world, flat, spotsLayer, sorted, fx, overlay;
    BattleHud hud;
    RadialMenu radial;
    CanvasLayer hudLayer;
    RangeCircle range;
    Node2D heroRing;
    double acc;

    // --- interaction -------------------------------------------------------
    /// <summary>What the next tap should do: place a tower here, rally there, call a hero, or run a power-up.</summary>
    public enum ArmMode { None, Rally, HeroSpecial, Powerup, Hero, Consumable }
    ArmMode arm;
    bool rallyPending, heroPending;
    ulong ignoreTapsUntil;

    /// <summary>True once the battle has been won or lost and the result screen has been opened.</summary>
    bool ended;
    Tutorial tutorial;
    AutoPlayer demoBot;
    bool followHero;

    const float Dt = 1f / 60f;
    Mission mission;

    /// <summary>How often a held finger's "tap" is re-applied while it drags across a region.</summary>
    const float HoldTapEvery = 0.25f;

    /// <summary>Seconds since the last region (empty spot or point on a lane) applied toward a hold.</summary>
    float holdTime;

    /// <summary>Where the last held-tap was played.</summary>
    Vector2 holdFrom;

    Node2D bulwark;
    Modal introModal;
    // --- fiction showcase (--shot=showcase) ----------------------------------
    /// <summary>Live troops parked along the hero lane so GIFs show mobs, not just towers + a hero.</summary>
    const int ShowcaseCrowd = 36;
    int showcaseNext;
    float showcaseTimer;
    /// <summary>A scripted set-piece is running -- intros stay down and the player can't act.</summary>
    bool cinematic;

    // --- villain death cinematic (actual retreat/death facts only) ------------
    Task villainDeath;

    /// <summary>How long the villain holds the falling pose before he is cleared.</summary>
    const float DeathPoseSeconds = 2f;
    /// <summary>How long the villain's last line stays up before moving on.</summary>
    const float DeathPosePause = 1f;
    /// <summary>Begin the held death pose this far before the comeback quote lands, so he is down when he speaks.</summary>
    const float DeathSoundLead = 0.12f;
    /// <summary>The villain's final line, pinned to his body while he lies dead.</summary>
    Control deathBubble;

    PanelContainer deathPanel;
    Label deathText;
    Polygon2D deathTail;
    Vector2 deathHead;
    bool entrancePending;

    Control bossBar;HealthBarUi bossHp;Label bossHpText;
    const ulong MenuLockMs = 2000;

    public override void _Ready()
    {
        var app = App.I; profile = app.Profile ?? DevProfile();
        level = app.Catalog.Level(app.PendingLevel) ?? app.Catalog.Levels[0];
        // Challenge missions apply only on levels that have them and only when no dev map override
        // is set; every other case runs the standard mission.
        mission = Missions.HasChallenges(level) && app.Dev.Map == 0 ? app.PendingMission : Mission.Campaign;
        level = Missions.Build(level, mission, app.Catalog);
        var shot = app.Dev.Shot;
        // The villain shot uses a fixed seed so its scripted run, and the screenshot taken from
        // it, repeat exactly; every other launch seeds from the clock.
        ulong seed = shot == "villain" ? 1UL : Time.GetTicksUsec();
        // The villain and showcase shots use a typical bot loadout; showcase asks for it at the
        // catalog's level count, so it gets the widest available set.
        var loadout = (shot == "villain" || Showcase)
            ? AutoPlayer.TypicalLoadout(app.Catalog, Showcase ? app.Catalog.Levels.Count : level.Index,
                Difficulty.Normal, seed, app.Dev.Hero ?? profile.SelectedHero, 3)
            : Progression.Loadout(profile, app.Catalog, seed);
        // Events are cleared by hand, so the loop below can read each tick's events before they
        // are dropped.
        sim = new BattleSim(app.Catalog, level, loadout) { AutoClearEvents = false };

        BuildWorld();
        BuildHud();

        app.Audio.Music("map");
        app.FocusLost += PauseOnFocusLoss;
        // The focus handler is detached when the screen leaves the tree, so the app-wide event
        // never calls into a freed node.
        TreeExiting += () => app.FocusLost -= PauseOnFocusLoss;
        GetTree().NodeAdded += OnNodeAdded; TreeExiting += () => GetTree().NodeAdded -= OnNodeAdded;

        if (shot is "battle" or "troops" or "summons" or "special" or "villain")
        {
            demoBot = new AutoPlayer(sim, BotStrategy.Sensible);
            // The fixture shots fast-forward the sim before the first frame: BattleSeconds at 60
            // ticks a second, so 5 s is 300 steps. The loop stops early if the battle ends.
            int ticks = (int)(app.Dev.BattleSeconds * Rules.TicksPerSecond);
            for (int i = 0; i < ticks && sim.State == BattleState.Running; i++)
            {
                demoBot.Think(); sim.Step();
                foreach (var e in sim.Events)
                {
                    // Views are not live during the fast-forward, so only build, upgrade, sell and
                    // villain spawn events are replayed to keep towers and the boss bar in line
                    // with the sim.
                    if (e.Type == BattleEventType.TowerBuilt) OnTowerBuilt(e, false);
                    if (e.Type == BattleEventType.TowerUpgraded && towerViews.TryGetValue(e.Id2, out var tv)) tv.SetTier((int)e.Value, false);
                    if (e.Type == BattleEventType.TowerSold && towerViews.Remove(e.Id2, out var tvv)) tvv.QueueFree();
                    if (e.Type == BattleEventType.EnemySpawned)
                    {
                        var enemy = EnemyById(e.Id); if (enemy?.Def != null && enemy.Def.Villain)
                        {
                            villainId = enemy.Id; BuildBossBar(enemy); entrancePending = app.Dev.Shot == "villain" && app.Dev.Frames == 0;
                        }
                    }
                }
                // With AutoClearEvents off, skipping this would replay every earlier tick's events
                // on each step.
                sim.Events.Clear();
            }
            // When the battle ended during the fast-forward, the result screen opens deferred,
            // outside _Ready, and capture waits 4.5 s for it to show.
            if (sim.State != BattleState.Running) { CallDeferred(MethodName.EndBattle, sim.State == BattleState.Won); Screenshot.CaptureAfter(this, 4.5f); return; }
            if (app.Dev.Frames > 0) { followHero = true; cam.SetZoom(cam.MinZoom * cam.MaxZoomFactor); Screenshot.CaptureSequence(this, 0.6f, app.Dev.Frames, 0.06f); return; }
            if (app.Dev.Shot == "villain") { followHero = true; Screenshot.CaptureAfter(this, app.Dev.After); return; }
            if (app.Dev.Shot == "special") { CallDeferred(MethodName.ShotSpecial); Screenshot.CaptureAfter(this, 1.6f); return; }
            if (app.Dev.Shot == "summons") { CallDeferred(MethodName.ShotSummons); Screenshot.CaptureAfter(this, 2.2f); return; }
            if (app.Dev.Shot == "troops") { CallDeferred(MethodName.ShotTroops); Screenshot.CaptureAfter(this, 1.6f); return; }
            Screenshot.CaptureAfter(this, 1.2f);
            return;
        }
        if (Showcase) { StartShowcase(); hud.Toast((VillainDemo ? App.I.Story.VillainFullName + " · demo" : "Showcase · " + level.Name), 2.5f); if (app.Dev.Shot == "showcase") Screenshot.CaptureAfter(this, app.Dev.After); return; }
        bool directIntro = app.Dev.Shot == "wavebanner";

        // The wavebanner shot shows its banner directly, so the usual intro sequence is skipped
        // for it.
        if (!directIntro) CallDeferred(MethodName.StartIntros);
        // Frame the map just after the first intros, then capture once they've resolved.
        switch (app.Dev.Shot)
        {
            case "tutorial": Screenshot.CaptureAfter(this, 1.5f); break;
            case "briefing": Screenshot.CaptureAfter(this, app.Dev.After); break;
            case "effects":
                // A deliberate spawn rig: one AreaView built the same way OnTowerBuilt
                // does it, arc bolts + shockwaves + trails + a meteor crossing.
                var c = new Vector2(1664, 1080);
                Fx.Blast(fx, flat, c + new Vector2(-760, 0), 110);
                Fx.KitEffect(flat, "fx_fissure", c + new Vector2(-380, 0), 110, 5, 0);  // radial trail burst
                Fx.KitEffect(fx, "fx_spike", c, 80, 5, 4);  // shell: the fx_spike burst, anchored
                var zone = new AreaView { Position = c + new Vector2(-560, 260) }; fx.AddChild(zone);
                zone.Build(AreaKind.ArrowRain, 115, fx, flat);
                var shock = c + new Vector2(380, 0);
                foreach (var (off, r) in new[] { (new Vector2(0, 0), 160f), (new Vector2(-95, -40), 88f), (new Vector2(70, -75), 88f),
                     (new Vector2(105, 40), 88f), (new Vector2(-40, 85), 88f), (new Vector2(-110, 50), 88f) })
                {
                    var bolt = new AreaView { Position = shock + off }; fx.AddChild(bolt);
                    bolt.Build(AreaKind.FlamePillar, r, fx, flat);
                }
                var meteor = Fx.KitLoop(fx, "fx_meteor_fly", c + new Vector2(760, -200), 1.5f);  // flies up-right
                if (meteor != null) { var v = new Vector2(320, 1150); meteor.Rotation = v.Angle(); } // trail behind
                Screenshot.CaptureAfter(this, app.Dev.After);
                break;
            case "wavebanner":
                // Capture the wave banner mid-hold: assault shows thread-by-thread threat,
                // invasion opens the spawn-lane arrows (faint before first contact).
                {
                    bool assault = level.AssaultStages.Count > 0;
                    int boss = assault
                        ? level.AssaultStages.FindIndex(stage => stage.Enemies.Any(id => app.Catalog.Enemies[id].Boss))
                        : level.Waves.FindIndex(wv => wv.SpawnsFor(profile.Difficulty).Any(sp => app.Catalog.Enemies[sp.Enemy].Boss));
                    // The banner shows the first wave that has a boss, 1-based; with no boss it
                    // falls back to wave 1.
                    int wave = boss < 0 ? 1 : boss + 1;
                    // Boss first: its drop lands before the trash threads fade in.
                    var ids = assault
                        ? level.AssaultStages[wave - 1].Enemies.ToList()
                        : level.Waves[wave - 1].SpawnsFor(profile.Difficulty)
                            .Select(sp => sp.Enemy).Distinct().ToList();
                    var bossId = ids.FirstOrDefault(id => app.Catalog.Enemies[id].Boss);
                    // The boss is moved to the front so it is listed first.
                    if (bossId != null) { ids.Remove(bossId); ids.Insert(0, bossId); }
                    // One tree turn after the banner's show tween so the banner itself --
                    // not an empty _ready -- is what the frame holds on.
                    GetTree().CreateTimer(0.1f).Timeout += () => hud.WaveBanner(
                        wave, assault ? level.AssaultStages.Count : level.Waves.Count, ids, bossId, assault);
                }
                Screenshot.CaptureAfter(this, 0.7f);
                break;
            case "radial": CallDeferred(MethodName.ShotRadial); Screenshot.CaptureAfter(this, 1.5f); break;
        }
    }

    // --- dev fixture screenshots --------------------------------------------
    //
    // Each of these drives the live battle state directly rather than faking a
    // tap, so the framed shot can never lag behind a state change.

    void ShotSpecial()
    {
        var hero = sim.Hero;
        if (hero == null || hero.Dead) return;
        // The cooldown is zeroed so the key press below is sure to arm the special.
        hero.SpecialCd = 0;
        demoBot = null;
        // Every enemy intro is marked as seen, so no intro modal pops over the shot.
        foreach (var id in sim.Catalog.Enemies.Keys) introsShown.Add(id);
        _UnhandledInput(new InputEventKey { PhysicalKeycode = Key.Key2, Pressed = true });
        // If the key did not arm the special, no tap is sent, so a stray tap cannot place or
        // select something else.
        if (arm != ArmMode.HeroSpecial) return;
        bool inReach(Enemy e) => e.Alive && !e.Flying && Vec2.Distance(e.Pos, hero.Pos) < sim.HeroSpecialReach;
        // The special targets the first grounded enemy in reach; with none, it targets a point 120
        // units to the right of the hero.
        var target = sim.Enemies.Where(inReach).Select(e => SimExt.V(e.Pos)).DefaultIfEmpty(
            SimExt.V(hero.Pos) + new Vector2(120, 0)).First();
        OnTap(target, cam.WorldToScreen(target));
    }

    async void ShotSummons()
    {
        _UnhandledInput(new InputEventKey { PhysicalKeycode = Key.Key3, Pressed = true }); // arm the first dropped-troop kind
        var mid = sim.Paths[0].Sample(sim.Paths[0].Length * 0.45f);                        // clear ground, away from towers
        var mid2 = SimExt.V(mid);
        OnTap(mid2, cam.WorldToScreen(mid2));
        await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);                // let the spawn fx start rising
        var troop = sim.Units.FirstOrDefault(u => u.Kind == UnitKind.Summon && u.Active);
        // The troop may not have spawned within 0.5 s; the shot then stops after the first tap.
        if (troop == null) return;
        var tp = SimExt.V(troop.Pos) + new Vector2(0, -25);
        OnTap(tp, cam.WorldToScreen(tp));                                                  // run the troop between the waves
    }

    void ShotTroops()
    {
        var troop = sim.Units.FirstOrDefault(u => u.Kind == UnitKind.Soldier && u.Active && !u.Dead && u.Owner != null);
        if (troop == null) return;
        var tp = SimExt.V(troop.Pos) + new Vector2(0, -25);
        OnTap(tp, cam.WorldToScreen(tp));
    }

    async void ShotRadial()
    {
        // Open modals and the tutorial would pause the tree and catch the tap, so they are closed
        // before the spot is tapped.
        foreach (var m in GetTree().GetNodesInGroup("modal").OfType<Modal>()) m.Close();
        GetTree().Paused = false;
        tutorial?.QueueFree(); tutorial = null;
        await ToSignal(GetTree().CreateTimer(0.3), SceneTreeTimer.SignalName.Timeout);
        var si = SuggestedSpot();
        var pos = SimExt.V(sim.SpotPositions[si]);
        OnTap(pos, cam.WorldToScreen(pos));
        await ToSignal(GetTree().CreateTimer(0.4), SceneTreeTimer.SignalName.Timeout);
        radial.OpenCategoryForShot(TowerCategory.Mage);
    }

    /// <summary>A fresh profile for dev launches: every earlier level cleared with three stars.</summary>
    Profile DevProfile()
    {
        var p = Progression.NewProfile(App.I.Catalog, App.I.Dev.Difficulty);
        // Levels before the pending one are all recorded as three-star wins, so unlock state
        // matches a player who reached it.
        for (int lvl = 1; lvl < App.I.PendingLevel; lvl++)
            Progression.ApplyBattleResult(p, App.I.Catalog, lvl, new BattleResult { Won = true, LivesLeft = 20, Stars = 3 }, p.SelectedHero, Mission.Campaign);
        if (App.I.Dev.Hero != null) p.SelectedHero = App.I.Dev.Hero;
        if (Showcase) PrepareShowcaseProfile(p);
        // For these shots every power-up intro is flagged as seen, so no intro popup covers the
        // frame.
        if (App.I.Dev.Shot is "briefing" or "wavebanner" or "effects")
            foreach (var id in App.I.Catalog.Powerups.Keys) p.Flags.Add("intro:powerup:" + id);
        return p;
    }

    void BuildWorld()
    {
        var size = LevelArt.CanvasSize;
        world = new Node2D { Name = "World" }; AddChild(world);
        var palette = LevelArt.PaletteFor(level.Visual.Theme);
        world.AddChild(LevelArt.BakeGround(size, palette, LevelArt.Roads(level), 120f, null, LevelArt.RoadTexture(level), null,
            LevelArt.KitRoad(level), LevelArt.GroundTexture(level), null, null, 0f));
        var river = GD.Load<Texture2D>("res://textures/worldmap/river.png");
        foreach (var water in level.Visual.Water)
            world.AddChild(LevelArt.River(water, false, level.Visual.Theme, null, river));
        // Only the levels listed here get painted lava art; lava on any other level keeps the
        // plain river style.
        var lavaRiver = level.Id is "cinder_road" or "obsidian_bastion" or "ashen_spire"
            ? GD.Load<Texture2D>("res://textures/battle/lava-river.png") : null;
        var lavaLake = level.Id is "smoldering_pass" or "wyverns_roost" or "drakes_maw" or "cinder_confluence" or "glass_wastes"
            ? GD.Load<Texture2D>("res://textures/battle/lava-lake.png") : null;
        foreach (var lava in level.Visual.Lava)
        {
            // A lake texture takes priority; otherwise lava is drawn as a river, with the lava
            // river texture where one was loaded.
            Node2D lavaNode = lavaLake == null ? LevelArt.River(lava, true, "meadow", null, lavaRiver) : LevelArt.PaintedLavaLake(lava, lavaLake);
            world.AddChild(lavaNode);
            world.AddChild(LavaGlow(lava));
        }
        foreach (var b in level.Visual.Bridges)
            world.AddChild(LevelArt.Bridge(b[0], b[1], b[2], 230f, 132f));

        // Add order is draw order: flat ground marks, range circle, spots, hero ring, then
        // y-sorted actors. Fx and overlay sit above all of it through ZIndex 10 and 20.
        flat = new Node2D { Name = "Flat" }; world.AddChild(flat);
        range = new RangeCircle { Visible = false }; world.AddChild(range);
        spotsLayer = new Node2D { Name = "Spots" }; world.AddChild(spotsLayer);
        heroRing = BuildHeroRing(); world.AddChild(heroRing);
        sorted = new Node2D { Name = "Sorted", YSortEnabled = true }; world.AddChild(sorted);
        fx = new Node2D { Name = "Fx", ZIndex = 10 }; world.AddChild(fx);
        overlay = new Node2D { Name = "Overlay", ZIndex = 20 }; world.AddChild(overlay);

        // Decor keeps clear of build spots and goal posts.
        var goals = LevelArt.GoalPosts(level, sorted, 120f);
        // Keep-out boxes extend mostly upward, 250 of 290 px above a spot, to clear the tall tower
        // art that stands on it.
        var keepOut = sim.SpotPositions.Select(p => new Rect2(p.X - 85, p.Y - 250, 170, 290))
            .Concat(goals.Select(p => new Rect2(p.X - 120, p.Y - 260, 240, 275))).ToList();
        LevelArt.Decor(level.Visual.Decor, flat, sorted, level.Visual.Theme, keepOut);

        spotViews = new SpotView[sim.Spots.Length];
        for (int i = 0; i < spotViews.Length; i++)
        {
            var view = new SpotView { Position = SimExt.V(sim.SpotPositions[i]) };
            view.Build();
            spotsLayer.AddChild(view);
            spotViews[i] = view;
        }

        cam = new PanZoomCamera { Bounds = new Rect2(0, 0, size), Focus = new Rect2(Rules.GameplayLeft, Rules.GameplayTop, Rules.GameplayWidth, Rules.GameplayHeight), MaxZoomFactor = 2f };
        AddChild(cam);
        cam.MakeCurrent();
        cam.Tapped += OnTap;
        // Starting a pan closes the radial menu so it cannot float detached from its spot.
        cam.DragStarted += _ => radial?.Close();
    }

    // --- demo "kings" ----------------------------------------------------------
    // The entrance/death demos plant a decoy target in the same scene and file every
    // quote the real kings would say -- nothing touches EntranceKind/OnEnemyDeath.
    const float DemoWalk = 3f;
    const float DemoDeath = 10f;
    const float DemoRespawn = 7f;
    const float DemoHex = 7.3f;
    const float DemoVaporize = 8.1f;
    const float DemoStomp = 8.7f;
    const int DemoKingId = -2;

    CharacterView demoKing;
    float demoClock, demoDist;
    int demoPath;

}
