using System;
using System.Collections.Generic;
using Godot;
using SpellStone.Game.Art;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Battle;

/// <summary>
/// A tower on the battle map: base with the tier ornaments that are baked into the
/// tier art, plus a turret per category — an archer unit, a charged orb focus for
/// spells, a catapult arm or boulder pile for kits.
/// </summary>
public partial class TowerView : Node2D
{
    public static readonly Vector2 TapPromptOffset = new(0, -95);
    const float BaseScale = 1.2f;
    Sprite2D? baseSprite;
    Node2D? turret;
    Sprite2D? front;
    Sprite2D? orbGlow;
    Sprite2D? orb;
    Vector2 orbScale = Vector2.One;
    Vector2 ammoScale;
    CpuParticles2D? sparks;
    int tier = -1;
    Node2D? body;
    float time, fireKick;
    float facing = 1;
    AnimatedSprite2D? hexIce;
    ShaderMaterial? frostCoat;
    float frost;
    CpuParticles2D? glitter;
    TapPrompt? tapPrompt;

    public Tower Tower { get; private set; } = null!;

    /// <summary>kits whose art splits into base + boulder (catapult): the turret is the
    /// ammo pile, the hull is part of the base art</summary>
    bool KitAmmo => Tower.Def.Category == TowerCategory.Artillery && App.I.Art.HasOrnament(Art(Tower));

    public void Bind(Tower tower)
    {
        Tower = tower;
        Position = tower.Pos.V() + new Vector2(0, SeatDepth(tower.Def));
        baseSprite = App.I.Art.Sprite(Art(tower));
        body = new Node2D { Scale = Vector2.One * BaseScale };
        AddChild(body);
        body.AddChild(baseSprite);
        time = GD.Randf() * 10;
        SetTier(tower.Tier, true);
    }

    static string Art(Tower t) => $"tower_{t.Def.Id}_{t.Tier + 1}";

    /// <summary>how deep into the grass square the ground plane sits: deeper for
    /// archers and kits, shallower for the rest</summary>
    static float SeatDepth(TowerDef def) => def.Category is TowerCategory.Ranged or TowerCategory.Artillery ? 20 : 10;

    /// <summary>swaps the base art and turret for the new tier; plays the upgrade
    /// entrance when the animate flag is set</summary>
    public void SetTier(int newTier, bool animate)
    {
        // Repeating a tier does nothing, so calling this again does not rebuild the turret or
        // replay the entrance; tier starts at -1, so the first Bind always builds.
        if (newTier == tier) return;
        tier = newTier;
        string id = Art(Tower);
        // tier art (stone pad etc.) lives inside the base sprite; turrets sit on its Mount point
        App.I.Art.Apply(baseSprite!, id);
        // QueueFree only frees the old turret at the end of the frame, so the references are
        // cleared at once to keep this frame's code off it.
        turret?.QueueFree();
        turret = null;
        orbGlow = orb = null;
        sparks = null;
        Vector2 mount = App.I.Art.Mount(id);
        switch (Tower.Def.Category)
        {
            case TowerCategory.Ranged:
                if (!App.I.Art.HasOrnament(id))
                {
                    turret = App.I.Art.Sprite("archer_unit");
                    turret.Position = mount;
                }
                break;
            case TowerCategory.Mage:
                Color spark = Fx.ColorOf(Tower.Def.DamageType);
                // the glow glyph rides under the crystal as a charge halo, in the kind's color
                var focus = new Node2D { Position = mount };
                orbGlow = App.I.Art.Sprite("glow");
                orbGlow.Modulate = spark with { A = 0.55f };
                orbGlow.Scale *= 0.7f;
                focus.AddChild(orbGlow);
                // motes rising off the focus; the count climbs with the tier
                sparks = new CpuParticles2D
                {
                    Amount = 3 + tier * 2,
                    Lifetime = 1.1,
                    Texture = App.I.Art.Texture("spark", 1.5f),
                    LocalCoords = false,
                    EmissionShape = CpuParticles2D.EmissionShapeEnum.Sphere,
                    EmissionSphereRadius = 20,
                    Gravity = new Vector2(0, -50),
                    InitialVelocityMin = 5,
                    InitialVelocityMax = 25,
                    Spread = 180,
                    ScaleAmountMin = 0.12f,
                    ScaleAmountMax = 0.28f,
                    Color = spark.Lerp(Colors.White, 0.3f),
                    ColorRamp = Fade(spark),
                };
                focus.AddChild(sparks);
                if (!App.I.Art.HasOrnament(id))
                {
                    orb = App.I.Art.Sprite("orb_" + Tower.Def.Id);
                    // The orb grows with tier, from 0.62 at tier 0 to 0.74 at tier 2; orbScale
                    // keeps this rest size for the pulse in _Process.
                    orb.Scale *= 0.62f + 0.06f * tier;
                    orbScale = orb.Scale;
                    focus.AddChild(orb);
                }
                turret = focus;
                break;
            case TowerCategory.Artillery:
                // ornamented kits: base art + a boulder pile layered and hidden while the
                // catapult reloads — kits without the ornament fall back to the arm rig.
                // The pile carries its own scale, so it keeps it.
                if (App.I.Art.HasOrnament(id))
                {
                    turret = App.I.Art.Sprite(App.I.Art.Has(id + "_ammo") ? id + "_ammo" : "kit_boulder");
                    turret.Position = mount;
                    // The pile's own scale is kept as the rest size that the fire cue shrinks from
                    // and returns to.
                    ammoScale = turret.Scale;
                }
                else
                {
                    turret = App.I.Art.Sprite("catapult_arm");
                    turret.Position = mount;
                    turret.Rotation = -0.15f;
                }
                break;
        }
        if (turret != null) body!.AddChild(turret);
        // baked-on tier ornaments that layer OVER the turret
        front?.QueueFree();
        front = App.I.Art.Has(id + "_front") ? App.I.Art.Sprite(id + "_front") : null;
        if (front != null) body!.AddChild(front);
        if (animate)
        {
            // the body drops in from above and squashes on landing; a dust puff marks the moment
            body!.Position = new Vector2(0, -70);
            // Starts squashed horizontally and stretched by BaseScale again vertically, so the
            // falling body looks tall and thin, e.g. 0.85 × 1.2 wide by 1.2 × 1.2 high.
            body.Scale = new Vector2(0.85f, BaseScale) * BaseScale;
            Modulate = new Color(1, 1, 1, 0);
            Tween m = CreateTween();
            m.TweenProperty(this, "modulate:a", 1f, 0.12f);
            m.Parallel().TweenProperty(body, "position", Vector2.Zero, 0.22f).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
            // Dust goes on the parent, not on this node, so it stays put and is not hidden by this
            // node's fading alpha; it falls back to this node when there is no parent.
            m.TweenCallback(Callable.From(() => Fx.Dust(GetParent() ?? this, Position, 1.3f)));
            m.TweenProperty(body, "scale", new Vector2(1.18f, 0.8f) * BaseScale, 0.07f).SetEase(Tween.EaseType.Out);
            m.TweenProperty(body, "scale", Vector2.One * BaseScale, 0.45f).SetTrans(Tween.TransitionType.Elastic).SetEase(Tween.EaseType.Out);
        }
    }

    static Gradient Fade(Color c) { var g = new Gradient(); g.SetColor(0, c); g.SetColor(1, c with { A = 0 }); return g; }

    public void Fired(Vector2 aim)
    {
        fireKick = 1f;
        // archers & kits: face the target side
        if (Tower.Def.Category is TowerCategory.Ranged or TowerCategory.Artillery) facing = aim.X >= Position.X ? 1 : -1;
        // kit with ornament layering: fire hides the ammo cue and reveals it on cooldown
        // (a cue toggle, NOT a rebuild — the hull under it must stay on screen)
        if (KitAmmo && turret != null)
        {
            Tween t = turret.CreateTween();
            t.TweenProperty(turret, "scale", ammoScale * 1.25f, 0.06f);
            // The pile squeezes to nothing to show that it fired, waits 0.45 s, then springs back
            // to its rest scale as the reload cue.
            t.TweenProperty(turret, "scale", Vector2.Zero, 0.08f);
            t.TweenInterval(0.45);
            t.TweenProperty(turret, "scale", ammoScale, 0.35f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        }
        else if (Tower.Def.Category == TowerCategory.Artillery && turret != null)
        {
            Tween t = turret.CreateTween();
            t.TweenProperty(turret, "rotation", 0.25f, 0.12f).SetTrans(Tween.TransitionType.Sine);
            t.TweenProperty(turret, "rotation", -1.9f, 0.12f).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
            t.TweenProperty(turret, "rotation", -1.7f, 0.08f);
            // The arm kicks back, swings through to -1.9, settles at -1.7, and then eases back to
            // its rest angle of -0.15, the value set in SetTier.
            t.TweenProperty(turret, "rotation", -0.15f, 0.8f).SetTrans(Tween.TransitionType.Sine);
        }
    }

    // ---------- hexing ----------

    /// <summary>the body tint eases toward the hex state every frame; ice forms around
    /// the base over the chill window, plays out once frozen and melts away when the
    /// hex ends, while a tap prompt shows during the chill</summary>
    void UpdateHex(float dt)
    {
        // Chill progress runs 0 to 1 as ChillTime counts down; the 0.01 floor keeps a zero
        // ChillTotal from dividing by zero, e.g. ChillTime 3 of ChillTotal 4 gives 0.25.
        float progress = Tower.Chilling ? 1 - Tower.ChillTime / MathF.Max(0.01f, Tower.ChillTotal) : 0;
        Color target = Tower.Frozen ? new Color(0.92f, 0.97f, 1.04f)
            : Tower.Chilling ? Colors.White.Lerp(new Color(0.58f, 0.78f, 1.25f), 0.35f + 0.65f * progress)
            : Colors.White;
        // The tint eases toward its target at a rate of dt × 6, capped at 1, so a long frame jumps
        // straight to the target rather than overshooting.
        body!.Modulate = body.Modulate.Lerp(target, Math.Min(1, dt * 6));
        FrostCoat(Tower.Frozen, dt);
        if ((Tower.Chilling || Tower.Frozen) && hexIce == null) hexIce = NewIce();
        if (hexIce != null)
        {
            if (Tower.Frozen)
            {
                // Plays the rest of the form animation only while it has frames left and is
                // stopped, so it is not restarted every frame from the paused chill frame.
                if (hexIce.Frame < hexIce.SpriteFrames.GetFrameCount("form") - 1 && !hexIce.IsPlaying())
                    hexIce.Play("form");
                glitter ??= Glitter(hexIce);
            }
            else if (Tower.Chilling)
            {
                hexIce.Pause();
                // While chilling the frame is held one short of the last, so the final frame only
                // shows once frozen; with 8 frames, progress 1 gives frame 6, not 7.
                hexIce.Frame = Math.Min(hexIce.SpriteFrames.GetFrameCount("form") - 2,
                    (int)(progress * (hexIce.SpriteFrames.GetFrameCount("form") - 1)));
            }
            else MeltIce();
        }
        if (Tower.Chilling && tapPrompt == null)
        {
            tapPrompt = new TapPrompt { Position = TapPromptOffset, ZIndex = 20 };
            AddChild(tapPrompt);
        }
        if (tapPrompt != null)
        {
            // The prompt is given the tap count, the taps needed and the chill progress; once
            // chilling ends it is dismissed and dropped, so the next chill makes a new one.
            if (Tower.Chilling) tapPrompt.Set(Tower.ChillTaps, Tower.ChillTapsNeeded, progress);
            else { tapPrompt.Dismiss(); tapPrompt = null; }
        }
    }

    AnimatedSprite2D? NewIce()
    {
        ArtLibrary art = App.I.Art;
        SpriteFrames? sf = art.Frames("fx_hex_ice");
        if (sf == null) return null;
        var spr = new AnimatedSprite2D
        {
            SpriteFrames = sf,
            Centered = false,
            Offset = art.AnimOffset("fx_hex_ice"),
            Scale = Vector2.One * art.AnimScale("fx_hex_ice") * 1.15f,
            Position = new Vector2(0, -12),
            TextureFilter = TextureFilterEnum.LinearWithMipmaps,
            Modulate = new Color(1, 1, 1, 0.9f),
            Animation = "form",
        };
        AddChild(spr);
        return spr;
    }

    static CpuParticles2D Glitter(AnimatedSprite2D ice)
    {
        // Offset and scale are divided by the ice scale because the glitter is a child of the
        // scaled ice, which keeps its placement and size in unscaled pixels.
        CpuParticles2D g = Fx.Burst(ice, new Vector2(0, -40) / ice.Scale, new Color(0.85f, 0.97f, 1f),
            10, 30, "spark", 0.35f, 0.9f, -20, 180, null, 0.5f);
        // The burst is turned into a steady emitter that keeps glittering for as long as the tower
        // stays frozen.
        g.OneShot = false;
        g.Explosiveness = 0;
        g.EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle;
        g.EmissionRectExtents = new Vector2(60, 50);
        g.Scale = Vector2.One / ice.Scale;
        return g;
    }

    void MeltIce()
    {
        if (hexIce == null) return;
        // Fields are cleared before the melt so the next hex builds fresh ice while this one fades
        // out and frees itself.
        AnimatedSprite2D ice = hexIce;
        hexIce = null;
        glitter = null;
        // Runs the form animation in reverse so the ice visibly shrinks, and fades alpha after a
        // 0.2 s delay so the reversal is seen first.
        ice.PlayBackwards("form");
        Tween t = ice.CreateTween();
        t.TweenProperty(ice, "modulate:a", 0f, 0.4f).SetDelay(0.2f);
        t.TweenCallback(Callable.From(ice.QueueFree));
    }

    /// <summary>the prompt ripples and small shards chip off with each tap</summary>
    public void ChillTapped()
    {
        tapPrompt?.Punch();
        Fx.Burst(GetParent() ?? this, Position + new Vector2(GD.RandRange(-40, 40), -14), new Color(0.82f, 0.95f, 1f),
            6, 160, "splinter", 0.5f, 0.35f, 420);
    }

    /// <summary>the cold pops: a heavy shard burst, then a puff of sparks</summary>
    public void ChillShaken()
    {
        Node p = GetParent() ?? this;
        Vector2 at = Position + new Vector2(0, -20);
        Fx.Burst(p, at, new Color(0.82f, 0.95f, 1f), 16, 260, "splinter", 0.8f, 0.55f, 480);
        Fx.Burst(p, Position + new Vector2(0, -60), new Color(0.9f, 0.98f, 1f), 12, 140, "spark", 0.4f, 0.5f, 0);
    }

    void FrostCoat(bool hexed, float dt)
    {
        // Frost builds at 1.6 per second and fades at 2 per second, so a full coat takes about
        // 0.63 s to form and 0.5 s to clear.
        frost = Mathf.MoveToward(frost, hexed ? 1 : 0, dt * (hexed ? 1.6f : 2f));
        if (frost <= 0)
        {
            if (frostCoat == null) return;
            // Only sprites still holding this exact material are reset, so any material a sprite
            // carried for its own reasons is left alone.
            foreach (CanvasItem ci in Sprites(body!)) if (ci.Material == frostCoat) ci.Material = null;
            frostCoat = null;
            return;
        }
        if (frostCoat == null)
        {
            frostCoat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/frost_coat.gdshader") };
            frostCoat.SetShaderParameter("seed", GD.Randf() * 50);
        }
        // Sprites added after the coat began, such as a new turret or front layer, pick it up
        // here; sprites with their own material are skipped.
        foreach (CanvasItem ci in Sprites(body!)) if (ci.Material == null) ci.Material = frostCoat;
        frostCoat.SetShaderParameter("amount", frost);
    }

    static IEnumerable<CanvasItem> Sprites(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            // The search is depth-first through every child, so sprites nested inside the spell
            // focus node get the coat too.
            if (child is Sprite2D or AnimatedSprite2D) yield return (CanvasItem)child;
            foreach (CanvasItem c in Sprites(child)) yield return c;
        }
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        time += dt;
        UpdateHex(dt);
        fireKick = MathF.Max(0, fireKick - dt * 5);
        Vector2 mount = App.I.Art.Mount(Art(Tower));
        // once the entrance has settled, the fire kick flattens the body around its rest scale
        if (body!.Position == Vector2.Zero && fireKick > 0)
            body.Scale = BaseScale * new Vector2(1 + 0.035f * fireKick, 1 - 0.04f * fireKick);
        switch (Tower.Def.Category)
        {
            case TowerCategory.Ranged:
                if (turret != null)
                {
                    float sway = Mathf.Sin(time * 2.4f);
                    // The absolute value keeps the flip tied to facing alone, so repeated frames
                    // never flip the sprite back and forth.
                    turret.Scale = new Vector2(MathF.Abs(turret.Scale.X) * facing, turret.Scale.Y);
                    turret.Position = mount + new Vector2(-facing * fireKick * 5, sway * BaseScale - fireKick * 2);
                    turret.Rotation = facing * (-0.18f * fireKick + Mathf.Sin(time * 0.9f) * 0.03f);
                }
                break;
            case TowerCategory.Mage:
                if (turret != null)
                {
                    turret.Position = mount + new Vector2(0, Mathf.Sin(time * 2.2f) * 5 - fireKick * 6);
                    if (orb != null)
                    {
                        orb.Rotation = Mathf.Sin(time * 1.3f) * 0.25f;
                        orb.Scale = orbScale * (1 + fireKick * 0.25f + Mathf.Sin(time * 3f) * 0.03f);
                    }
                    if (orbGlow != null)
                    {
                        float glowAlpha = 0.55f + Mathf.Sin(time * 3f) * 0.08f + fireKick * 0.5f;
                        orbGlow.Modulate = orbGlow.Modulate with { A = Math.Clamp(glowAlpha, 0f, 1f) };
                    }
                }
                break;
            case TowerCategory.Artillery:
                // the boulder pile is a cue layered over the fixed catapult base, not a separately aimed gun
                if (KitAmmo)
                {
                    if (turret != null)
                    {
                        turret.Position = mount + new Vector2(0, Mathf.Sin(time * 2f) * 4);
                        turret.Rotation = Mathf.Sin(time * 0.8f) * 0.12f;
                    }
                }
                else
                {
                    baseSprite!.Scale = new Vector2(MathF.Abs(baseSprite.Scale.X) * facing, baseSprite.Scale.Y);
                    if (turret != null)
                    {
                        turret.Position = new Vector2(mount.X * facing, mount.Y);
                        turret.Scale = new Vector2(MathF.Abs(turret.Scale.X) * facing, turret.Scale.Y);
                    }
                }
                break;
        }
    }
}
