using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SpellStone.Game.Story;
using SpellStone.Game.Ui;
using SpellStone.Meta;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Battle;

/// <summary>The battle scene: runs the sim, syncs views, routes input, drives the HUD.</summary>
public partial class BattleScreen : Node2D, IBackHandler
{
    private static Node2D LavaGlow(List<float[]> flow)
    {
        var glow = new Node2D();
        // Only every other flow point gets an emitter, which halves the particle count. Each entry
        // holds x, y and a radius.
        for (int i = 0; i < flow.Count; i += 2)
        {
            var g = new CpuParticles2D
            {
                Position = new Vector2(flow[i][0], flow[i][1]),
                Amount = 6, Lifetime = 2.5,
                EmissionShape = CpuParticles2D.EmissionShapeEnum.Sphere,
                EmissionSphereRadius = flow[i][2] * 0.4f,
                Texture = App.I.Art.Texture("spark"),
                Gravity = new Vector2(0, -40), InitialVelocityMin = 10, InitialVelocityMax = 30,
                ScaleAmountMin = 0.15f, ScaleAmountMax = 0.3f,
                Color = new Color("ffb347"), ZIndex = 3,
            };
            glow.AddChild(g);
        }
        return glow;
    }

    Node2D BuildHeroRing()
    {
        var root = new Node2D { Visible = false };
        var ring = App.I.Art.Sprite("ring");
        ring.Scale *= new Vector2(0.9f, 0.45f);
        ring.Modulate = new Color(1f, 0.85f, 0.4f, 0.9f);
        root.AddChild(ring);
        // The tween loops forever, pulsing alpha between 0.4 and 0.9 once a second. It lives on
        // the root, so it stops when the root is freed.
        var t = root.CreateTween().SetLoops();
        t.TweenProperty(ring, "modulate:a", 0.4f, 0.5f);
        t.TweenProperty(ring, "modulate:a", 0.9f, 0.5f);
        return root;
    }

    private void BuildHud()
    {
        hudLayer = new CanvasLayer { Layer = 10 };
        AddChild(hudLayer);
        hud = new BattleHud();
        hudLayer.AddChild(hud);
        hud.Init(sim, wp => cam.WorldToScreen(wp));
        hud.PauseRequested += ShowPause;
        hud.SpeedToggled += () => { speed = speed == 1 ? 2 : 1; hud.SetSpeed(speed); };
        hud.HeroPressed += () => { SetArm(arm == ArmMode.Hero ? ArmMode.None : ArmMode.Hero); heroPending = arm == ArmMode.Hero; };
        hud.HeroSpecialPressed += () =>
        {
            if (sim.HeroSpecialTargeted)
            {
                if (arm == ArmMode.HeroSpecial) SetArm(ArmMode.None);
                else { SetArm(ArmMode.HeroSpecial); hud.Toast("Tap where to strike"); }
            }
            else if (sim.HeroSpecial()) App.I.Audio.Play("hero_special");
        };
        hud.PowerupPressed += id => SetArm(arm == ArmMode.Powerup && armId == id ? ArmMode.None : ArmMode.Powerup, id);
        hud.ConsumablePressed += UseConsumableButton;
        hud.CallWavePressed += () =>
        {
            DropUnitSelection();
            // Spending a drop near the drop button must not double as an arms tap.
            ignoreTapsUntil = Engine.GetProcessFrames() + 1;
            CallWave();
        };

        radial = new RadialMenu();
        hudLayer.AddChild(radial);
        radial.Init(sim);
        radial.Build += id => { int spot = radial.Spot; if (sim.Build(spot, id)) { radial.Close(); tutorial?.OnBuilt(); } };
        radial.Upgrade += () => { if (sim.Upgrade(radial.Spot)) radial.Close(); };
        radial.Sell += () => { if (sim.Sell(radial.Spot)) radial.Close(); };
        radial.Thaw += () => { if (sim.Thaw(radial.Spot)) radial.Close(); };
        radial.Rally += () => SelectSquad(new Squad(radial.Spot, 0));

        radial.Preview += (towerId, tier) =>
        {
            if (towerId == null || radial.Spot < 0)
            {
                // Clearing the preview keeps the range circle up while troops are being rallied.
                if (arm != ArmMode.Rally) range.Visible = false;  // mode permitting, keep the reach up
                foreach (var s in spotViews) s.Selected = false;
                return;
            }
            var def = sim.Catalog.Towers[towerId];
            range.Position = SimExt.V(sim.SpotPositions[radial.Spot]);
            // Tier is clamped to the last defined tier so the preview never indexes past the list.
            range.Radius = sim.RangeOf(def, Math.Min(tier, def.Tiers.Count - 1));
            range.Tint = def.Category == TowerCategory.Mage
                ? new Color(0.7f, 0.85f, 1f, 1f) : new Color(1f, 0.95f, 0.7f, 1f);
            range.Visible = true;
            range.QueueRedraw();
        };
    }

    // ------------------------------------------------------------------

    private void StartIntros()
    {
        // Each power is introduced the first time it's on offer.
        foreach (string powerupId in level.Powerups)
        {
            string flag = $"intro:powerup:{powerupId}";
            if (!profile.Flags.Contains(flag))
            {
                profile.Flags.Add(flag);
                var powerup = App.I.Catalog.Powerups[powerupId];
                ShowIntroCard("New Power!", powerup.Name, powerup.Description, powerupId, null, false);
            }
        }

        IntroduceTowers();

        if (level.Tutorial && !profile.Flags.Contains("tutorial"))
        {
            tutorial = new Tutorial();
            hudLayer.AddChild(tutorial);
            tutorial.Init(this);
        }
        else
            hud.Toast(mission == Mission.Campaign ? level.Name : $"{Missions.Name(mission)} · {level.Name}", 2.0f);

        VillainIntro(Briefing());
    }

    private void IntroduceTowers()
    {
        var catalog = App.I.Catalog;
        foreach (string id in level.Towers)
        {
            TowerDef def = catalog.Towers[id];
            // The tower's first level is the first one in catalog order that lists it. A tower
            // card is shown only there, and not when that level is a tutorial or already
            // completed.
            LevelDef first = catalog.Levels.First(l => l.Towers.Contains(id));
            bool replay = Progression.IsCompleted(profile, first.Index);

            if (!first.Tutorial && !replay && profile.Flags.Add($"intro:tower:{id}"))
                ShowIntroCard("New Tower!", def.Name, def.Description, $"tower_{id}_1", null, true);

            // Tiers below index 3 need no card. Each tier from the fourth up to what this level
            // allows gets one card, and Flags.Add returning false skips cards already shown.
            for (int tier = 3; tier < level.TiersOf(def); tier++)
                if (profile.Flags.Add($"intro:tower:{id}:{tier + 1}"))
                    ShowIntroCard("New Upgrade!", def.Tiers[tier].Name, def.Tiers[tier].Description,
                        $"tower_{id}_{tier + 1}", null, true);
        }
    }

    /// <summary>The level's briefing at this difficulty, told only to a player meeting the
    /// level for the first time on its plain mission. Null where dialogue doesn't belong:
    /// the tutorial, demos, and capture shots other than the briefing's own. A level
    /// without a briefing simply never speaks.</summary>
    private SageSpeech Briefing()
    {
        string[] lines = App.I.Story.BriefingFor(level.Index, sim.Loadout.Difficulty);
        if (lines.Length == 0 || tutorial != null || demoBot != null
            || App.I.Dev.Shot is not null and not "briefing")
            return null;
        if (Progression.IsCompleted(profile, level.Index) || mission != Mission.Campaign)
            return null;   // the story is told once, to whoever is meeting it first
        return SageSpeech.Show(hudLayer, lines, 1.6f, 112f);
    }

    // ------------------------------------------------------------------

    public override void _Process(double delta)
    {
        if (!ended && !cinematic && (demoBot == null || followHero))
        {
            acc += delta * speed;
            int guard = 0;
            // Runs at most 8 fixed steps of Dt per frame, and stops early if a cutscene starts,
            // the battle ends or the tree pauses, so no step runs after the state that should halt
            // it.
            while (acc >= Dt && guard < 8 && !cinematic && !ended && !GetTree().Paused)
            {
                demoBot?.Think();
                sim.Step();
                HandleEvents();
                acc -= Dt;
                guard++;
            }
            // After 8 steps the leftover time is thrown away, not carried over. The battle then
            // runs slower than real time instead of needing ever more steps to catch up.
            if (guard == 8) acc = 0;  // can't keep up; don't spiral
        }
        // Holding on a tower runs on battle time (delta times speed), so the defrost rate follows
        // the speed toggle and stops while paused.
        if (!ended && !cinematic && !GetTree().Paused) UpdateHold((float)(delta * speed));

        // The leftover fraction of a step, clamped to 0..1, is used to blend each view between its
        // previous and current sim position. For example, with 0.75 of a Dt left, views are drawn
        // three quarters of the way from PrevPos to Pos.
        float alpha = (float)Math.Clamp(acc / Dt, 0, 1);
        SyncViews(alpha, (float)delta);
        UpdateBarks((float)delta);
        UpdateShowcase((float)delta);
        UpdateVillainDemo((float)delta);
        // The camera is the hero's on his own ground -- unless a tape owns it.
        if (!cinematic && followHero && App.I.Dev.Shot != "villain" && sim.Hero != null && unitViews.TryGetValue(sim.Hero.Id, out var hv))
            cam.Position = hv.Position + new Vector2(0, -40);
        else if (!cinematic && followHero && App.I.Dev is { Shot: "villain", Frames: > 0 }
                 && enemyViews.TryGetValue(villainId, out var vv))
            // Demos only: a real player's camera is theirs.
            cam.Position = vv.Position + new Vector2(0, -110);

        if (radial.IsOpen) radial.Follow(cam.WorldToScreen(SimExt.V(sim.SpotPositions[radial.Spot])));

        // Spot visuals update every frame
        for (int i = 0; i < spotViews.Length; i++)
        {
            bool free = sim.Spots[i] == null;
            spotViews[i].Glow = free && sim.Level.Towers.Any(t => sim.BuildCost(t) <= sim.Gold);
            spotViews[i].Selected = radial.IsOpen && radial.Spot == i;
        }

        tutorial?.Update();

        UpdateBossBar();
        UpdateDeathBubble();
    }

    // ------------------------------------------------------------------

    private void SyncViews(float alpha, float dt)
    {
        // Enemies
        seenIds.Clear();
        foreach (Enemy en in sim.Enemies)
        {
            if (!en.Alive) continue;
            seenIds.Add(en.Id);
            if (!enemyViews.TryGetValue(en.Id, out CharacterView v))
            {
                v = new CharacterView();
                float bodyR = 0.62f * en.Def.Size;
                v.Build(en.Def.Id, bodyR, en.Flying, !en.Flying && !en.Def.Villain && en.Def.Id is not ("imp" or "shambler" or "hound"),
                        en.Def.Wings, 44 + 16 * en.Def.Size);
                if (en.Def.Id is "runeguard" or "runewing") v.RuneCrest(en.Flying);
                if (en.Def.Boss) v.Bar.Width = 120;
                if (en.Def.Boss) bossIds.Add(en.Id);
                if (en.Def.Villain) v.Smoulder();
                sorted.AddChild(v);
                enemyViews[en.Id] = v;
            }
            Vector2 before = v.Position, pos = SimExt.V(en.PrevPos).Lerp(SimExt.V(en.Pos), alpha);
            v.Position = pos;
            bool walking = en.BlockedBy == null && !en.Disabled;
            if (Mathf.Abs(pos.X - before.X) > 0.05f) v.FacingSign = pos.X >= before.X ? 1 : -1;
            else if (en.BlockedBy != null) v.FacingSign = en.BlockedBy.Pos.X >= en.Pos.X ? 1 : -1;
            if (en.BlockedBy != null && !en.Disabled)
            {
                // The Max guards against a zero interval. Charge climbs from 0 to 1 as the
                // cooldown runs out.
                v.Charge = 1 - en.AttackCd / Mathf.Max(0.01f, en.Def.AttackInterval);
                // The cooldown resets upward when a swing fires and otherwise only counts down. A
                // rise of more than 0.01 over the last frame's value therefore marks a new attack.
                if (en.AttackCd > v.LastCooldown + 0.01f)   // a swing just fired
                {
                    if (en.Def.Villain) VillainFireball(v, SimExt.V(en.BlockedBy.Pos));
                    else
                    {
                        v.Attack(SimExt.V(en.BlockedBy.Pos), false);
                        if (en.Def.Size >= 1.25f) App.I.Audio.Play("heavy_punch", -9f, 0.06f, 0.18f, 2);
                    }
                }
            }
            else v.Charge = 0;
            v.LastCooldown = en.AttackCd;
            v.Animate(dt * speed, walking, en.Speed, en.Hp / en.MaxHp, en.FreezeTime > 0, en.SlowTime > 0, en.BurnTime > 0, en.StunTime > 0);
        }
        // Only enemies that are dead or gone get here. Remove reports whether the enemy leaked,
        // which picks its exit animation, and also clears the id from the leaked set.
        RemoveMissing(enemyViews, seenIds, (id, v) => v.Die(leaked.Remove(id)));
        // seenIds is shared by enemies, units and projectiles, so it has to be emptied before each
        // pass.
        seenIds.Clear();

        // Troops and the hero
        foreach (Unit u in sim.Units)
        {
            if (!u.Active) continue;
            seenIds.Add(u.Id);
            if (!unitViews.TryGetValue(u.Id, out CharacterView v))
            {
                v = new CharacterView();
                bool hero = u.Kind == UnitKind.Hero;
                v.Build(u.Visual, hero ? 0.8f : 0.7f, false, true, null, hero ? 70 : 44);
                if (hero) { v.Bar.AlwaysVisible = true; v.Heroic = true; v.Caster = u.Ranged && u.DamageType != DamageType.Arrow; v.Accent = new Color(u.Hero.Color); }
                sorted.AddChild(v);
                unitViews[u.Id] = v;
            }
            // Dead units keep their view, hidden, so a revived unit reuses it. Only units that are
            // no longer active are removed.
            v.Visible = !u.Dead;
            if (u.Dead) continue;
            Vector2 pos = SimExt.V(u.PrevPos).Lerp(SimExt.V(u.Pos), alpha);
            // Movement is measured against last frame's drawn position, not the sim. A squared
            // distance of 0.02 (about 0.14 units) counts as walking.
            bool walking = pos.DistanceSquaredTo(v.Position) > 0.02f;
            v.Position = pos;
            v.FacingSign = u.FacingSign;
            if (u.Target != null && u.Damage > 0)
            {
                v.RangedStance = false;
                v.Charge = 1 - u.AttackCd / Mathf.Max(0.01f, u.Interval);
            }
            else if (u.RangedInterval > 0 && v.RecentlyShot(u.RangedInterval * 1.6f))
            {
                v.RangedStance = true;
                v.Charge = 1 - u.RangedCd / u.RangedInterval;
            }
            else v.Charge = 0;
            if (u.Leaping)
            {
                // LeapTime is the sim's value at the latest step. Subtracting the part of a step
                // not yet shown lines the arc up with the interpolated position, and the clamp
                // keeps t within 0..1.
                float t = Math.Clamp((u.LeapTime - (1 - alpha) * Dt) / u.LeapDuration, 0f, 1f);
                // This is a parabola that is 0 at take-off and landing and peaks at t = 0.5. For
                // example, a 200-unit leap peaks at 80 + 200 * 0.18 = 116 units of height.
                v.Airborne = 4 * t * (1 - t) * (80 + SimExt.V(u.LeapFrom).DistanceTo(SimExt.V(u.LeapTo)) * 0.18f);
            }
            else v.Airborne = 0;
            v.Animate(dt * speed, walking && !u.Leaping, u.Speed, u.Hp / u.MaxHp, false, false, false, u.StunTime > 0);
        }
        RemoveMissing(unitViews, seenIds, (_, v) => v.Die());

        var h = sim.Hero;
        if (h != null && !h.Dead && unitViews.TryGetValue(h.Id, out CharacterView hv))
        {
            heroRing.Visible = arm == ArmMode.Hero;
            heroRing.Position = hv.Position;
            SyncBulwark(h, hv);
        }
        else
        {
            heroRing.Visible = false;
            if (bulwark != null) bulwark.Visible = false;
            // With no living hero, no hero order can be carried out, so that mode is cleared;
            // rallying troops does not need the hero.
            if (arm == ArmMode.Hero) SetArm(ArmMode.None);
        }
        SyncSquadRings();

        // Projectiles
        seenIds.Clear();
        foreach (Projectile p in sim.Projectiles)
        {
            if (!p.Active) continue;
            seenIds.Add(p.Id);
            if (!projectileViews.TryGetValue(p.Id, out ProjectileView v))
            {
                v = new ProjectileView();
                v.Build(p);
                fx.AddChild(v);
                projectileViews[p.Id] = v;
            }
            Enemy tgt = p.Target;
            // A projectile aims at a height above its target that matches the body: 90 for flyers,
            // 30 per unit of size on the ground. It falls back to 30 once the target is dead or
            // its id has been reused.
            float hover = tgt != null && tgt.Alive && tgt.Id == p.TargetId
                ? (tgt.Flying ? 90f : 30f * tgt.Def.Size) : 30f;
            v.Sync(p, alpha, dt, hover);
        }
        RemoveMissing(projectileViews, seenIds, (_, v) => v.Detach());
    }

    /// <summary>
    /// Views whose id was not seen this frame are retired through onRemove and then dropped. When
    /// the two counts match, every view was seen, because every seen id also got a view.
    /// </summary>
    private static void RemoveMissing<T>(Dictionary<int, T> views, HashSet<int> present, Action<int, T> onRemove)
    {
        if (views.Count == present.Count) return;
        // Keys are copied with ToList first, because removing from the dictionary while
        // enumerating it would throw.
        foreach (int id in views.Keys.Where(k => !present.Contains(k)).ToList())
        {
            onRemove(id, views[id]);
            views.Remove(id);
        }
    }

    // ------------------------------------------------------------------

    private int ChillingSpotAt(Vector2 worldPos)
    {
        for (int i = 0; i < sim.Spots.Length; i++)
        {
            Tower t = sim.Spots[i];
            if (t == null || !t.Chilling) continue;
            Vector2 body = SimExt.V(sim.SpotPositions[i]);
            Vector2 prompt = body + TowerView.TapPromptOffset;
            // Three hit zones cover a chilling tower. The body is checked with the tap moved 60
            // down, then the prompt, then a 150x90 box to the prompt's side. Each radius is at
            // least TapRadius.
            if (body.DistanceTo(worldPos + new Vector2(0, 60)) < Mathf.Max(95, TapRadius) ||
                prompt.DistanceTo(worldPos) < Mathf.Max(70, TapRadius) ||
                new Rect2(prompt + new Vector2(60, -70), new Vector2(150, 90)).HasPoint(worldPos)) return i;
        }
        return -1;
    }

    private void TrackHold(InputEvent ev)
    {
        if (ev is InputEventScreenTouch t)
        {
            // Any touch release ends a hold, whatever finger lifts.
            if (!t.Pressed) { holdSpot = -1; return; }
            // Only the first finger starts a hold, so a second finger in a pinch cannot claim a
            // tower.
            if (t.Index != 0) return;
            if (!App.I.Settings.HoldToDefrost) return;
            holdSpot = ChillingSpotAt(cam.ScreenToWorld(t.Position));
            holdTime = 0;
            holdFrom = t.Position;
            // The press itself counts as the first tap. After that, UpdateHold adds one every
            // HoldTapEvery.
            if (holdSpot >= 0) sim.TapTower(holdSpot);
        }
        else if (ev is InputEventScreenDrag d && holdSpot >= 0 && d.Position.DistanceTo(holdFrom) > 40)
            holdSpot = -1;  // a drag is a camera move, not a claim to the same tower
    }

    private void UpdateHold(float battleDelta)
    {
        if (holdSpot < 0) return;
        var t = sim.Spots[holdSpot];
        if (t == null || !t.Chilling) { holdSpot = -1; return; }
        holdTime += battleDelta;
        // The while loop catches up on several taps after a long frame. It stops as soon as the
        // tower is no longer chilling, so a thawed tower gets no extra taps.
        while (holdTime >= HoldTapEvery && holdSpot >= 0)
        {
            // A tap can finish the thaw, so the state is checked again before each further tap.
            if (sim.Spots[holdSpot]?.Chilling != true) return;
            holdTime -= HoldTapEvery;
            sim.TapTower(holdSpot);
        }
    }

    // ------------------------------------------------------------------

    public void Back()
    {
        if (ended || cinematic) return;
        if (radial.IsOpen) { radial.Close(); return; }
        SetArm(ArmMode.None);
        ShowPause();
    }

    private void PauseOnFocusLoss()
    {
        // The showcase and the villain tape ride on focus loss; so does a modal in flight.
        if (ended || cinematic || demoBot != null || Showcase || GetTree().GetNodesInGroup("modal").Count > 0) return;
        ShowPause();
    }

    public override void _UnhandledInput(InputEvent ev)
    {
        if (ended || cinematic || GetTree().GetNodesInGroup("modal").Count > 0) return;
        TrackHold(ev);
        if (ev is InputEventKey key && key.Pressed && !key.Echo)
        {
            // Both the top-row digits and the keypad digits 1–9 map to hotkey index 0–8. Any other
            // key gives -1.
            int i = key.PhysicalKeycode >= Key.Key1 && key.PhysicalKeycode <= Key.Key9
                ? (int)(key.PhysicalKeycode - Key.Key1)
                : key.PhysicalKeycode >= Key.Kp1 && key.PhysicalKeycode <= Key.Kp9
                    ? (int)(key.PhysicalKeycode - Key.Kp1) : -1;
            // A digit key is always consumed here and never reaches the camera, even when no
            // hotkey takes it.
            if (i >= 0) { if (hud.PressHotkey(i)) GetViewport().SetInputAsHandled(); return; }
        }
        if (ev is InputEventScreenTouch st && st.Pressed && hud.IsOverUi(st.Position)) return;
        if (cam.HandleInput(ev)) GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// The tap reach is set in screen space and divided by zoom, so zooming out widens it in world
    /// units. It never drops below 70 world units.
    /// </summary>
    private float TapRadius => Mathf.Max(UiKit.Touch(44) * 0.8f / cam.ZoomLevel, TapRadiusMinWorld);
    private const float TapRadiusMinWorld = 70f;

    private void OnTap(Vector2 worldPos, Vector2 screen)
    {
        // ignoreTapsUntil swallows the tap in the same frame that the call-wave button was
        // pressed.
        if (ended || cinematic || hud.IsOverUi(screen) || Engine.GetProcessFrames() <= ignoreTapsUntil) return;

        // Armed modes first
        switch (arm)
        {
            case ArmMode.Powerup:
                if (sim.CastPowerup(armId, SimExt.S(worldPos)))
                {
                    App.I.Audio.Play(armId == "meteor" ? "meteor" : "summon");
                    if (armId == "call_to_arms") Fx.Dust(fx, worldPos, 1.2f);
                }
                SetArm(ArmMode.None);
                return;
            case ArmMode.Consumable:
                if (sim.UseConsumable(armId, SimExt.S(worldPos))) App.I.Audio.Play("throw");
                SetArm(ArmMode.None);
                return;
            case ArmMode.Rally:
                Squad tapped = SquadAt(worldPos);
                // Tapping the selected squad again deselects it. Because of the order of these
                // checks, that happens before any rally is placed.
                if (tapped == selected) { SetArm(ArmMode.None); return; }  // tap it again to let go
                if (!rallyPending)
                {
                    if (!tapped.IsNone) { SelectSquad(tapped); return; }
                    // On a tower or the hero: let go, and the tap goes on as an ordinary one.
                    bool onTowerOrHero = SpotAt(worldPos, out _) >= 0 || (sim.Hero is var h && h != null && !h.Dead
                        && SimExt.V(h.Pos).DistanceTo(worldPos + new Vector2(0, 30)) < TapRadius);
                    // break, not return: the mode is dropped, and the tap falls through to the
                    // ordinary tower handling below.
                    if (onTowerOrHero) { SetArm(ArmMode.None); break; }
                }
                rallyPending = false;
                bool ok; Vector2 at;
                // A tower squad (Spot >= 0) is rallied through its tower, with the point snapped
                // by the sim. Otherwise the squad is a group of summons moved together, and the
                // snapped point is returned through out.
                if (selected.Spot >= 0)
                {
                    at = SimExt.V(sim.RallyPoint(selected.Spot, SimExt.S(worldPos)));  // snapped onto the ground
                    ok = sim.SetRally(selected.Spot, SimExt.S(at));
                }
                else { Vec2 snapped = default; ok = sim.MoveSummons(selected.Summons, SimExt.S(worldPos), out snapped); at = SimExt.V(snapped); }
                if (ok) { App.I.Audio.Play("rally"); MarkerAt(at, "rally"); }
                return;

            case ArmMode.HeroSpecial:
                if (sim.HeroSpecial(SimExt.S(worldPos))) App.I.Audio.Play("hero_special");
                SetArm(ArmMode.None);
                return;

            case ArmMode.Hero:
                if (sim.Hero != null && !sim.Hero.Dead && SimExt.V(sim.Hero.Pos).DistanceTo(worldPos + new Vector2(0, 30)) < TapRadius)
                { SetArm(ArmMode.None); return; }   // tap him again to put the sword away
                // heroPending is true only right after arming. The first tap after that is always
                // taken as a destination, even if it lands on a tower or a troop.
                if (!heroPending && (SpotAt(worldPos, out _) >= 0 || !SquadAt(worldPos).IsNone))
                { SetArm(ArmMode.None); break; }    // letting go; the tap goes on to the tower or troop
                heroPending = false;
                if (sim.MoveHero(SimExt.S(worldPos))) { App.I.Audio.Play("hero_move"); MarkerAt(worldPos, "rally"); tutorial?.OnHeroMoved(); }
                return;
        }

        // Defrosting: a tap is one tap, so it can't serve as both. While held it's
        // taps on a timer (TrackHold).
        int iced = ChillingSpotAt(worldPos);
        if (iced >= 0)
        {
            // With hold-to-defrost on, the press was already counted in TrackHold. Tapping here as
            // well would count it twice.
            if (!App.I.Settings.HoldToDefrost) sim.TapTower(iced);
            return;
        }

        // Tap near the hero to arm; tap again to call him home.
        if (sim.Hero is var h2 && h2 != null && !h2.Dead
            && SimExt.V(h2.Pos).DistanceTo(worldPos + new Vector2(0, 30)) < TapRadius)
        {
            radial.Close();
            SetArm(ArmMode.Hero);
            heroPending = true;   // this tap was his place; the next one is a destination
            return;
        }

        // Body before blame: when you reach for someone and a tower sits on that same
        // ground, you mean the someone. A tap that lands on a tower *and* a living
        // knight is a tap at the knight; taps on bare ground still build, and a tower
        // you're nowhere near is nobody's business. (Chilling/frozen towers keep their
        // hot zone above: that's a living effect, not ground.)
        int spot = SpotAt(worldPos, out float spotR);
        Squad sq = SquadAt(worldPos, out float squadR);
        // When a squad and a tower both fall in reach, the closer of the two wins.
        if (!sq.IsNone && (spot < 0 || squadR < spotR)) { SelectSquad(sq); return; }

        // Tap an existing tower to inspect and upgrade
        if (spot >= 0)
        {
            // TapTower returning true means the tap went to thawing. In that case, or when the
            // menu is locked, no menu opens.
            if (sim.TapTower(spot) || MenuLocked(spot))   // thawing, or a tap on a locked build menu
                { radial.Close(); return; }
            if (radial.IsOpen && radial.Spot == spot) { radial.Close(); return; }
            radial.Close();
            radial.Open(spot, cam.WorldToScreen(SimExt.V(sim.SpotPositions[spot])));
            tutorial?.OnRadialOpened();
            return;
        }
        radial.Close();
        SetArm(ArmMode.None);
    }

    // Persistent troop-order modes (Hero and Rally) belong to a unit the player is
    // trying to control, so they are dropped when something else takes over.
    private void DropUnitSelection()
    {
        if (arm is ArmMode.Hero or ArmMode.Rally) SetArm(ArmMode.None);
    }

    // Any control added while a unit is selected may be a modal; once it has settled,
    // the hero-walk and troop-selection modes yield to it.
    private void OnNodeAdded(Node node)
    {
        // The check is deferred because the new Control may not be in the "modal" group yet when
        // it is added.
        if (node is Control && arm is ArmMode.Hero or ArmMode.Rally)
            CallDeferred(MethodName.DropSelectionUnderModal);
    }

    private void DropSelectionUnderModal()
    {
        if (GetTree().GetNodeCountInGroup("modal") > 0) DropUnitSelection();
    }

    private void SetArm(ArmMode mode, string id = "")
    {
        arm = mode;
        armId = id;
        heroPending = false;
        // Only the Rally mode keeps a squad selected. The range circle is left up only while the
        // radial menu is showing it.
        if (mode != ArmMode.Rally)
        {
            selected = Squad.None;
            if (!radial.IsOpen) range.Visible = false;
        }
        if (mode != ArmMode.None) radial.Close();
        hud.SetArmed(mode == ArmMode.Powerup || mode == ArmMode.Consumable ? id
            : mode == ArmMode.Hero ? "hero" : mode == ArmMode.HeroSpecial ? "special" : null);
        if (mode == ArmMode.Powerup) hud.Toast("Tap the battlefield");
        if (mode == ArmMode.Hero) App.I.Audio.Play("select");
    }
}
