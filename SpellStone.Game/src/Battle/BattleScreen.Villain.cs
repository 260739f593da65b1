/*
 * Handles the villain's side of a battle on screen: it turns battle events for vaporized, chilled,
 * unchilled, frozen and thawed towers into view, radial-menu and menu-lock updates, and draws the
 * hex beam and fireball effects. A villain's death runs as an async cinematic that sets the shared
 * `cinematic` flag, steps his death poses and shows his lines in a speech bubble.
 * UpdateDeathBubble repositions that bubble each time it is called. A dev demo loop spawns a
 * villain view, walks it along a path and fires sim actions at set clock times, then hands the
 * view to the same death cinematic.
 */
using System.Collections.Generic;
using Godot;
using SpellStone.Game.Story;
using SpellStone.Game.Ui;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Battle;

public partial class BattleScreen : Node2D, IBackHandler
{
    // ------------------------------------------------------------------ vaporize

    private void OnVaporized(BattleEvent ev)
    {
        // The demo king answers to DemoKingId and every other caster is looked up among the enemy
        // views. A missing view gives null, and HexBeam then starts the beam above the (X2, Y2)
        // point.
        CharacterView? caster = ev.Id == DemoKingId ? demoKing
            : enemyViews.GetValueOrDefault(ev.Id);
        HexBeam(caster, new Vector2(ev.X, ev.Y), new Vector2(ev.X2, ev.Y2), vaporize: true);
        // Id2 is the tower's spot; its view leaves the map and is freed, so later lookups by spot
        // find nothing.
        if (towerViews.Remove(ev.Id2, out TowerView? view))
        {
            view.Hide();
            view.QueueFree();
        }
        // An open radial on this spot would be showing a tower that is gone.
        if (radial.IsOpen && radial.Spot == ev.Id2)
            radial.Close();
        // -1 marks that no spot is held.
        if (holdSpot == ev.Id2)
            holdSpot = -1;
        // A vaporized tower's spot needs no pending menu lock.
        menuLockedUntil.Remove(ev.Id2);
        Fx.FloatText(overlay, new Vector2(ev.X, ev.Y), "Vaporized!", new Color("ffb46b"), 28);
        App.I.Audio.Play("heavy_explosion", -8f, 0.06f, 0.25f, 2);
        cam.Shake(0.25f);
    }

    // ------------------------------------------------------------------- chill

    private void OnChilled(BattleEvent ev)
    {
        App.I.Audio.Play("freeze", -14f, 0.15f, 0f, 0);
        // Chilling only closes a radial open on this tower's spot; other spots' menus stay open.
        if (radial.IsOpen && radial.Spot == ev.Id2)
            radial.Close();
    }

    private void OnChillTapped(BattleEvent ev)
    {
        // The sound plays even when the spot has no tower view.
        if (towerViews.TryGetValue(ev.Id2, out TowerView? view))
            view.ChillTapped();
        App.I.Audio.Play("pop", -8f, 0.06f, 0f, 0);
    }

    /// <summary>
    /// A spot is locked only while a recorded deadline exists and the engine's millisecond tick is
    /// still below it. A spot with no entry is never locked.
    /// </summary>
    private bool MenuLocked(int spot) =>
        menuLockedUntil.TryGetValue(spot, out ulong until) && Time.GetTicksMsec() < until;

    private void OnUnchilled(BattleEvent ev)
    {
        // Shaking off a chill locks the spot's menu for MenuLockMs from now. Unchilled at 10000
        // ms, MenuLocked stays true until 10000 + MenuLockMs.
        menuLockedUntil[ev.Id2] = Time.GetTicksMsec() + MenuLockMs;
        if (towerViews.TryGetValue(ev.Id2, out TowerView? view))
            view.ChillShaken();
        App.I.Audio.Play("freeze", -4f, 0.06f, 0f, 0);
        // The text is raised 150 px above the event point.
        Fx.FloatText(overlay, new Vector2(ev.X, ev.Y - 150f), "Shaken off!", new Color("bff0ff"), 26);
    }

    private void OnFrozen(BattleEvent ev)
    {
        App.I.Audio.Play("freeze", -4f, 0.06f, 0f, 0);
        Fx.Burst(fx, new Vector2(ev.X, ev.Y - 40f), new Color(0.85f, 0.97f, 1f), 14, 160f, "spark", 0.45f, 0.6f, 40f);
        RefreshRadial(ev.Id2);
    }

    private void OnThawed(BattleEvent ev)
    {
        // Flag picks the freeze sound, otherwise the coins sound.
        App.I.Audio.Play(ev.Flag ? "freeze" : "coins", -6f, 0.06f, 0f, 0);
        Fx.Burst(fx, new Vector2(ev.X, ev.Y - 40f), new Color(0.7f, 0.9f, 1f), 14, 180f, "splinter", 0.6f, 0.5f, 300f);
        RefreshRadial(ev.Id2);
    }

    /// A tower's frost changed under an open radial — reopen it on the current state.
    private void RefreshRadial(int spot)
    {
        // Only a radial open on this exact spot is rebuilt, by closing and reopening it at the
        // spot's current screen position.
        if (!radial.IsOpen || radial.Spot != spot)
            return;
        radial.Close();
        radial.Open(spot, cam.WorldToScreen(sim.SpotPositions[spot].V()));
    }

    /// The hex beam: three jagged layers, a wide soft aura over a thin hot core,
    /// fading out; `vaporize` turns the beam fire-red and ends it in an explosion.
    private void HexBeam(CharacterView? caster, Vector2 towerAt, Vector2 casterAt, bool vaporize = false)
    {
        // The beam ends 70 px above the tower position.
        Vector2 targetPoint = towerAt + new Vector2(0f, -70f);
        caster?.PlayMove("hex");
        // The caster's hand position is converted into the fx layer's space. Without a caster, the
        // beam starts 180 px above casterAt.
        Vector2 from = caster != null ? fx.ToLocal(caster.HexHandPosition) : casterAt + new Vector2(0f, -180f);
        Color aura = vaporize ? new Color(1f, 0.2f, 0.04f, 0.6f) : new Color(0.35f, 0.7f, 1f, 0.45f);
        Color soft = vaporize ? new Color(1f, 0.65f, 0.2f, 0.95f) : new Color(0.6f, 0.88f, 1f, 0.95f);
        (float width, Color color)[] layers = { (24f, aura), (10f, soft), (3.5f, new Color(0.97f, 1f, 1f, 1f)) };
        // Layers are added widest first, so at the shared ZIndex the thin white core draws over
        // the softer layers.
        foreach ((float width, Color color) in layers)
        {
            Line2D beam = new()
            {
                Width = width,
                DefaultColor = color,
                ZIndex = 6,
                BeginCapMode = Line2D.LineCapMode.Round,
                EndCapMode = Line2D.LineCapMode.Round,
            };
            const int segments = 9;
            // Ten points run from 0 to 9. Only the eight inner points are jittered, by up to 14 px
            // per axis, so the beam still meets both hand and target exactly.
            for (int i = 0; i <= segments; i++)
            {
                Vector2 point = from.Lerp(targetPoint, i / (float)segments);
                if (i > 0 && i < segments)
                    point += new Vector2(rng.RandfRange(-14f, 14f), rng.RandfRange(-14f, 14f));
                beam.AddPoint(point);
            }
            // Only the 24 px aura gets additive blending.
            if (width > 20f)
                beam.Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
            fx.AddChild(beam);
            // Each layer owns its tween: it holds 0.15 s, fades alpha to zero over 0.5 s, then
            // frees itself.
            Tween fade = beam.CreateTween();
            fade.TweenProperty(beam, "modulate:a", 0f, 0.5).SetDelay(0.15f);
            fade.TweenCallback(Callable.From(beam.QueueFree));
        }
        // Vaporize returns early, so the closing hex sound plays only for a plain hex.
        if (vaporize)
        {
            Fx.Explosion(fx, targetPoint, 140f, DamageType.Fire);
            Fx.Burst(fx, targetPoint, new Color(0.25f, 0.16f, 0.2f, 0.9f), 26, 200f, "smoke", 1.1f, 0.8f, -100f);
            Fx.Burst(fx, targetPoint, new Color(1f, 0.6f, 0.15f), 28, 260f, "spark", 0.8f, 0.6f, -70f);
            return;
        }
        else
        {
            Fx.Impact(fx, targetPoint, DamageType.Lightning, true);
            Fx.Burst(fx, targetPoint, new Color(0.85f, 0.97f, 1f), 16, 200f, "spark", 0.5f, 0.6f, 40f);
            Fx.Burst(fx, from, new Color(0.7f, 0.92f, 1f), 10, 110f, "spark", 0.45f, 0.45f, -30f);
        }
        App.I.Audio.Play("hex", -4f, 0.06f, 0f, 0);
    }

    private void VillainFireball(CharacterView king, Vector2 target)
    {
        king.Attack(target, true);
        king.Flare();
        App.I.Audio.Play("fireball", -3f, 0.06f, 0f, 0);
        // The launch point is converted from the king's global fireball position into the fx
        // layer's space.
        LaunchFireball(fx.ToLocal(king.FireballPosition), target);
    }

    /// A fireball: an arc down into the tile, with a flame burst on impact.
    private void LaunchFireball(Vector2 from, Vector2 target)
    {
        // The landing point is jittered by up to 6 px sideways and raised 22 px.
        Vector2 to = target + new Vector2(rng.RandfRange(-6f, 6f), -22f);
        Node2D ball = new() { Position = from, ZIndex = 5 };
        fx.AddChild(ball);
        Vector2 shot = (to - from).Normalized();
        Sprite2D flame = App.I.Art.Sprite("ashking_fireball")!;
        flame.Rotation = shot.Angle();
        // The sprite is rotated by the shot angle. When it heads left that rotation passes 90
        // degrees, so a vertical flip keeps it upright.
        if (shot.X < 0f)
            flame.Scale *= new Vector2(1f, -1f);
        ball.AddChild(flame);
        Sprite2D glow = App.I.Art.Sprite("glow")!;
        glow.Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
        glow.Modulate = new Color(1f, 0.6f, 0.2f, 0.85f);
        glow.Scale *= 0.35f;
        ball.AddChild(glow);
        // With LocalCoords off, emitted particles stay where they were spawned as the ball moves,
        // leaving a trail.
        CpuParticles2D trail = new()
        {
            Amount = 18,
            Lifetime = 0.35,
            LocalCoords = false,
            Texture = App.I.Art.Texture("glow", 0.5f),
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add },
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 6f,
            Spread = 180f,
            InitialVelocityMin = 5f,
            InitialVelocityMax = 25f,
            Gravity = new Vector2(0f, -60f),
            ScaleAmountMin = 0.1f,
            ScaleAmountMax = 0.22f,
            ColorRamp = CharacterView.EmberRamp(),
        };
        ball.AddChild(trail);

        const float duration = 0.26f;
        // The arc height is a quarter of the flight distance, capped at 40 px. A 100 px shot peaks
        // 25 px above the straight line; a 400 px shot peaks 40 px above it.
        Vector2 lift = new(0f, -Mathf.Min(40f, from.DistanceTo(to) * 0.25f));
        Tween tw = ball.CreateTween();
        tw.TweenMethod(Callable.From((float t) =>
        {
            // 4t(1-t) is 0 at both ends and 1 at t = 0.5, so the ball reaches the full lift at
            // mid-flight.
            ball.Position = from.Lerp(to, t) + lift * 4f * t * (1f - t);
        }), 0f, 1f, duration);
        // On impact, the trail stops emitting and every other visible child is hidden. The node
        // itself lives on so existing trail particles (0.35 s lifetime) can finish during the 0.4
        // s interval before it is freed.
        tw.TweenCallback(Callable.From(() =>
        {
            Fx.KitEffect(fx, "fx_fire", to + new Vector2(0f, 20f), 45f, 0.15f, 4);
            Fx.Impact(fx, to, DamageType.Fire, true);
            App.I.Audio.Play("flame_burst", -10f, 0.06f, 0.25f, 1);
            trail.Emitting = false;
            foreach (Node child in ball.GetChildren())
                if (child != trail && child is CanvasItem shown)
                    shown.Visible = false;
        }));
        tw.TweenInterval(0.4);
        tw.TweenCallback(Callable.From(ball.QueueFree));
    }

    // ---------------------------------------------------------------- cinematics

    /// Starts the villain's death cinematic, unless one is already playing.
    /// `fallen` is his view when the caller already holds it; otherwise it is
    /// taken out of the enemy views.
    private void VillainFalls(Vector2 pos, CharacterView? fallen = null)
    {
        // Only a task that is still running blocks a new one; a null or finished task lets this
        // proceed.
        if (villainDeath is { IsCompleted: false })
            return;
        // The view is taken out of enemyViews here, so the cinematic becomes its only holder.
        if (fallen == null)
            enemyViews.Remove(villainId, out fallen);
        villainId = -1;
        entrancePending = false;
        // The task is kept so later calls can tell whether a death is still playing.
        villainDeath = PlayVillainDeath(pos, fallen);
    }

    /// He goes down through his death poses, each held DeathPoseSeconds with
    /// DeathPosePause between, while his death lines land one per pose, the last
    /// with the last pose; the play stands still meanwhile.
    private async Task PlayVillainDeath(Vector2 pos, CharacterView? fallen)
    {
        // While cinematic is set, UpdateVillainDemo returns at once, so the demo clock pauses.
        cinematic = true;
        radial.Close();
        SetArm(ArmMode.None, "");
        var lines = App.I.Story.BattleDeath;
        int poses = fallen?.DeathPoseCount ?? 1;
        // Poses and lines are aligned to end together over max(poses, lines) steps.
        int steps = Math.Max(poses, lines.Count);
        // The bubble is pinned over the top of his art box, where his health bar sat.
        deathHead = fallen?.Bar.GlobalPosition ?? pos + new Vector2(0f, -200f);
        // Die's fade is timed to the same holds and pauses; the poses are stepped from here.
        fallen?.Die(secondsPerFrame: DeathPoseSeconds, pauseBetweenFrames: DeathPosePause, manualPoses: true);
        for (int i = 0; i < steps; i++)
        {
            // With 3 poses and 5 lines, steps is 5 and the pose index runs -2, -1, 0, 1, 2, while
            // the line index runs 0 to 4.
            if (fallen != null && GodotObject.IsInstanceValid(fallen)) fallen.ShowDeathPose(i - (steps - poses));
            // A negative index means this step has no line yet.
            int line = i - (steps - lines.Count);
            if (line >= 0)
            {
                // The line comes DeathSoundLead into the step. The hold below is shortened by the
                // same lead, so every step still lasts DeathPoseSeconds.
                await ToSignal(GetTree().CreateTimer(DeathSoundLead), SceneTreeTimer.SignalName.Timeout);
                // After each await, a freed screen ends the task without clearing cinematic or the
                // bubble.
                if (!GodotObject.IsInstanceValid(this)) return;
                ShowDeathLine(lines[line]);
                App.I.Audio.Play("cataclysm", -16, .06f);
            }
            await ToSignal(GetTree().CreateTimer(DeathPoseSeconds - (line >= 0 ? DeathSoundLead : 0f)), SceneTreeTimer.SignalName.Timeout);
            if (!GodotObject.IsInstanceValid(this)) return;
            // The pause is skipped after the last step unless a bubble is showing, so the final
            // line stays up one extra pause.
            if (i < steps - 1 || deathBubble != null)
                await ToSignal(GetTree().CreateTimer(DeathPosePause), SceneTreeTimer.SignalName.Timeout);
            if (!GodotObject.IsInstanceValid(this)) return;
        }
        deathBubble?.QueueFree();
        deathBubble = null;
        cinematic = false;
    }

    private void ShowDeathLine(string line)
    {
        // The bubble is built on the first line and reused after that; later lines only replace
        // the text.
        if (deathBubble == null)
        {
            // The villain's name over his line, in a dark ember-edged panel with a tail.
            deathBubble = new Control { MouseFilter = Control.MouseFilterEnum.Stop, Theme = UiKit.Theme };
            deathBubble.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            hudLayer.AddChild(deathBubble);
            deathPanel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            StyleBoxFlat bg = UiKit.Flat(new Color("281916"), Smoulder.Ember, 3, 16);
            bg.ContentMarginLeft = bg.ContentMarginRight = 16f;
            bg.ContentMarginTop = bg.ContentMarginBottom = 10f;
            deathPanel.AddThemeStyleboxOverride("panel", bg);
            VBoxContainer col = UiKit.VBox(4);
            col.AddChild(UiKit.Label(App.I.Story.VillainName.ToUpperInvariant(), 18, Smoulder.Ember, UiKit.HeavyFont));
            deathText = UiKit.Label("", 28, Smoulder.EmberPale, UiKit.HeavyFont);
            deathText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            deathText.CustomMinimumSize = new Vector2(360f, 0f);
            col.AddChild(deathText);
            deathPanel.AddChild(col);
            deathBubble.AddChild(deathPanel);
            deathTail = new Polygon2D
            {
                Polygon = new[] { new Vector2(-12f, -3f), new Vector2(12f, -3f), new Vector2(0f, 16f) },
                Color = Smoulder.Ember,
            };
            deathBubble.AddChild(deathTail);
            // A smaller triangle in the panel colour, set slightly higher inside the ember tail,
            // leaves only an ember outline showing.
            Polygon2D inner = new()
            {
                Polygon = new[] { new Vector2(-8f, -6f), new Vector2(8f, -6f), new Vector2(0f, 10f) },
                Color = new Color("281916"),
            };
            deathTail.AddChild(inner);
        }
        deathText!.Text = "“" + line + "”";
    }

    /// Keeps the bubble above the villain's head, clamped on-screen.
    private void UpdateDeathBubble()
    {
        if (deathBubble == null)
            return;
        Vector2 head = cam.WorldToScreen(deathHead);
        Vector2 size = deathPanel!.Size;
        Vector2 view = GetViewportRect().Size;
        // The panel is centred on the head with its bottom 18 px above it, kept 20 px inside the
        // view. Max keeps the upper bound at least 20 when the panel is larger than the view. With
        // a 1280 px view, a 400 px panel and the head at x 1200, x is clamped from 1000 to 860.
        deathPanel.Position = new Vector2(
            Mathf.Clamp(head.X - size.X / 2f, 20f, Mathf.Max(20f, view.X - size.X - 20f)),
            Mathf.Clamp(head.Y - size.Y - 18f, 20f, Mathf.Max(20f, view.Y - size.Y - 38f)));
        // The tail sits on the panel's bottom edge under the head, kept at least 20 px in from the
        // panel's left edge.
        deathTail!.Position = deathPanel.Position + new Vector2(
            Mathf.Clamp(head.X - deathPanel.Position.X, 20f, Mathf.Max(20f, size.X - 20f)), size.Y);
    }

    // ------------------------------------------------------------------ demo

    /// Dev loop: the villain runs in, stands and throws fireballs on a timer,
    /// hexes, vaporizes and stomps, then falls — and a new one comes, over and over.
    private static bool VillainDemo => App.I.Dev.VillainDemo;

    private void StartVillainDemo()
    {
        // East first, else the first ground path.
        int east = level.Paths.FindIndex(p => p.Id == "east");
        // FindIndex gives -1 when no path matches.
        demoPath = east >= 0 ? east : level.Paths.FindIndex(p => !p.Flying);
        cam.SetZoom(cam.MinZoom * cam.MaxZoomFactor);
        App.I.Audio.Music("battle_07", 0.8f, true);
        SpawnDemoKing();
    }

    private void SpawnDemoKing()
    {
        EnemyDef def = App.I.Catalog.Enemies[App.I.Story.VillainEnemy];
        demoKing = new CharacterView();
        demoKing.Build(def.Id, 0.62f * def.Size, false, false, null, 56f);
        demoKing.Smoulder();
        sorted.AddChild(demoKing);
        // demoDist is set to 30% of the path only while it is zero. Later kings resume from the
        // distance the last one reached.
        if (demoDist == 0f)
            demoDist = sim.Paths[demoPath].Length * 0.3f;
        demoClock = 0f;
        // A zero step places him without moving him or changing his facing.
        PlaceDemoKing(0f);
    }

    private void UpdateVillainDemo(float dt)
    {
        if (!VillainDemo || cinematic)
            return;
        float from = demoClock;
        // At(t) is true only on the frame where the clock crosses t, from the old value exclusive
        // to the new one inclusive, so each timed action fires once per cycle. With a clock of
        // 2.98 and dt 0.04, At(3) is true only on that frame.
        bool At(float t) => from < t && demoClock >= t;
        demoClock += dt;
        if (demoKing == null)
        {
            // The clock was reset to zero at his death, so DemoRespawn counts from that moment.
            if (demoClock >= DemoRespawn)
                SpawnDemoKing();
            return;
        }
        // He runs for 3s, then stands.
        bool running = demoClock < DemoWalk;
        PlaceDemoKing(running ? dt : 0f);
        demoKing.Animate(dt, running, 40f, 1f, false, false, false, false);
        if (!cinematic)
            cam.Position = demoKing.Position + new Vector2(0f, -110f);
        Vector2 pos = demoKing.Position;
        EnemyDef def = App.I.Catalog.Enemies[App.I.Story.VillainEnemy];
        // The chill check runs every frame at his current position.
        sim.ChillAround(pos.S(), def, DemoKingId);
        foreach (float f in DemoFireballs)
            if (At(f))
                VillainFireball(demoKing, pos + new Vector2(demoKing.FacingSign * 80f, 6f));
        if (At(DemoHex))
            sim.HexNear(pos.S(), def, DemoKingId);
        if (At(DemoVaporize))
            sim.VaporizeNear(pos.S(), def, DemoKingId);
        if (At(DemoStomp))
            Stomp(demoKing, pos, 170f);
        if (At(DemoDeath))
        {
            // His view is passed straight to VillainFalls, which then need not take it from
            // enemyViews.
            CharacterView king = demoKing;
            sim.ThawAll();
            VillainFalls(pos, king);
            demoKing = null;
            demoClock = 0f;
        }
    }

    /// Strides the king along his path at frame rate, flipping to face the way
    /// he is going, wrapping at the gates.
    private void PlaceDemoKing(float dt)
    {
        Polyline path = sim.Paths[demoPath];
        // The wrap runs before advancing. On a 1000 px path, passing 850 jumps him back to 300.
        if (demoDist > path.Length * 0.85f)
            demoDist = path.Length * 0.3f;   // wrap inside the run, clear of the gates
        demoDist += 40f * dt;
        Vector2 at = path.SampleLane(demoDist, 0f).V();
        // Facing changes only while moving by more than 0.05 px in x, so standing still keeps his
        // last facing.
        if (Mathf.Abs(at.X - demoKing!.Position.X) > 0.05f && dt > 0f)
            demoKing.FacingSign = at.X >= demoKing.Position.X ? 1 : -1;
        demoKing.Position = at;
    }
}
