/*
 * Builds and animates the visuals for one ground area effect, choosing a branch by AreaKind in
 * Build. Arrow rain gets a splinter emitter here, with arrows spawned later from _Process.
 * Sanctuary and frost get a shader pool through BuildAura. Burning ground and flame pillar try
 * BuildFirePit first and fall back to a lava shader pool. Pool and glow sprites sit on a holder
 * node under the ground node, which copies Position when built and is freed when this node leaves
 * the tree. End stops emission, plays a fade that depends on which pieces were built, and then
 * frees the node.
 */
using System;
using Godot;
using SpellStone.Game;
using SpellStone.Game.Art;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Battle;

/// <summary>
/// Visual for one ground area effect: arrow rain, lava / conflagration pools
/// (or the fire pit object when its frames exist), frost patch and sanctuary.
/// </summary>
public partial class AreaView : Node2D
{
    /// <summary>
    /// At most one emitter is assigned per Build, whatever the kind; End stops it so live particles
    /// can finish.
    /// </summary>
    private CpuParticles2D particles;
    /// <summary>
    /// Set only by the lava fallback and by BuildAura; End uses poolMat and pool to pick its fade
    /// branch.
    /// </summary>
    private ColorRect pool;
    private ShaderMaterial poolMat;
    /// <summary>
    /// Assigned in every branch except arrow rain; End fades its alpha.
    /// </summary>
    private Sprite2D glow;
    /// <summary>
    /// Only the sanctuary branch creates this column, as a child of this node rather than of the
    /// holder.
    /// </summary>
    private Sprite2D beam;

    // Fire pit — an object that persists (smoke -> still flame -> embering)
    // until something extinguishes it. Only when fx_fire_pit frames exist.
    private AnimatedSprite2D pit;
    /// <summary>
    /// End sets this to null, so the AnimationFinished handler can no longer swap the still back
    /// in.
    /// </summary>
    private Sprite2D pitLava;

    private AreaKind kind;
    /// <summary>
    /// Kept for _Process, which scatters arrow targets within it.
    /// </summary>
    private float radius;
    /// <summary>
    /// Accumulates frame time; only arrow rain reads and resets it.
    /// </summary>
    private float time;
    /// <summary>
    /// Arrows and impact bursts go here, so they are not children of this node.
    /// </summary>
    private Node fxParent;
    /// <summary>
    /// Feeds shader seeds, pit flips and arrow targets.
    /// </summary>
    private readonly RandomNumberGenerator rng = new RandomNumberGenerator();

    /// <summary>
    /// r drives every size below. parent receives one-shot bursts and arrows, and ground receives
    /// the holder. Position must already be set, because holders and bursts copy it here.
    /// </summary>
    public void Build(AreaKind areaKind, float r, Node parent, Node ground)
    {
        kind = areaKind;
        radius = r;
        fxParent = parent;

        if (kind == AreaKind.ArrowRain)
        {
            // Splinters leave upward within 80% of the radius and fall back under gravity 900. The
            // arrows themselves come from _Process.
            particles = new CpuParticles2D
            {
                Amount = 36,
                Lifetime = 0.7,
                Texture = App.I.Art.Texture("splinter", 1.5f),
                EmissionShape = CpuParticles2D.EmissionShapeEnum.Sphere,
                EmissionSphereRadius = r * 0.8f,
                Gravity = new Vector2(0, 900),
                InitialVelocityMin = 20, InitialVelocityMax = 80,
                Spread = 30,
                Direction = Vector2.Up,
                ScaleAmountMin = 0.3f, ScaleAmountMax = 0.5f,
                Color = new Color("e8d6a8"),
            };
            AddChild(particles);
            return;
        }

        // BuildAura handles these two kinds entirely.
        if (kind == AreaKind.Sanctuary || kind == AreaKind.Frost)
        {
            BuildAura(r, parent, ground);
            return;
        }
        // When the pit frames are missing, BuildFirePit returns false and the fire kinds fall
        // through to the lava shader pool.
        if ((kind == AreaKind.BurningGround || kind == AreaKind.FlamePillar) &&
            BuildFirePit(r, parent, ground)) return;

        var burst = kind == AreaKind.FlamePillar;
        // The pool is flattened to 60% height. For example, r = 50 gives a rect of 105 by 63.
        var poolSize = new Vector2(r * 2.1f, r * 2.1f * 0.6f);
        poolMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/lava_pool.gdshader") };
        // The pillar starts at full heat and burning ground at 0.4.
        poolMat.SetShaderParameter("heat", burst ? 1.0f : 0.4f);
        poolMat.SetShaderParameter("seed", rng.Randf() * 10.0f);

        // The holder lives under the ground node, so it keeps the Position copied here and won't
        // follow later moves of this node.
        var holder = new Node2D { Position = Position };
        pool = new ColorRect { Size = poolSize, Position = -poolSize / 2, Material = poolMat, MouseFilter = Control.MouseFilterEnum.Ignore };
        holder.AddChild(pool);
        glow = App.I.Art.Sprite("glow");
        glow.Modulate = new Color(1f, 0.55f, 0.15f, burst ? 0.75f : 0.4f);
        // This multiplies the sprite's existing scale. r = 52 keeps its width and squashes its
        // height to 60%.
        glow.Scale *= r / 52f * new Vector2(1, 0.6f);
        holder.AddChild(glow);
        ground.AddChild(holder);
        // The holder is outside this node's subtree, so this node must free it itself.
        TreeExiting += holder.QueueFree;

        // The holder grows from 20% to full size with a Back overshoot, faster for the pillar
        // (0.35 s against 0.5 s).
        holder.Scale = new Vector2(0.2f, 0.2f);
        holder.CreateTween().TweenProperty(holder, "scale", Vector2.One, burst ? 0.35 : 0.5)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);

        // Only the pillar adds an explosion and a few rising embers.
        if (burst)
        {
            Fx.Explosion(parent, Position, r * 0.9f, DamageType.Fire);
            particles = new CpuParticles2D
            {
                Amount = 10,
                Lifetime = 0.5,
                Texture = App.I.Art.Texture("glow", 0.6f),
                EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
                EmissionRectExtents = new Vector2(r * 0.7f, r * 0.35f),
                Gravity = new Vector2(0, -90),
                InitialVelocityMin = 10, InitialVelocityMax = 30,
                Spread = 15,
                Direction = Vector2.Up,
                ScaleAmountMin = 0.15f, ScaleAmountMax = 0.3f,
                ColorRamp = FlameRamp(),
            };
            AddChild(particles);
        }
    }

    /// <summary>
    /// The pit object: the "form" animation plays once, then hands over to a
    /// still of the burning lava. Returns false when the pit frames are missing.
    /// </summary>
    private bool BuildFirePit(float r, Node parent, Node ground)
    {
        var art = App.I.Art;
        var frames = art.Frames("fx_fire_pit");
        if (frames is null) return false;

        var burst = kind == AreaKind.FlamePillar;
        // Only burning ground is shrunk. For example, r = 66 becomes 36.3, and r = 200 would give
        // 110 and is capped at 70.
        if (!burst)
            // A card's lava reference is small, 100-wide frames; 4-gem radii
            // (62/66) rendered it poolish and detached. Cap it.
            r = MathF.Min(r * 0.55f, 70f);

        var holder = new Node2D { Position = Position };
        glow = art.Sprite("glow");
        glow.Modulate = new Color(1f, 0.55f, 0.15f, 0.7f);
        glow.Scale *= r / 52f * new Vector2(1, 0.6f);
        holder.AddChild(glow);

        pit = new AnimatedSprite2D
        {
            SpriteFrames = frames,
            Centered = false,
            Offset = art.AnimOffset("fx_fire_pit"),
            Scale = Vector2.One * art.AnimScale("fx_fire_pit") * r / 100f,
            TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
            Animation = "form",
            FlipH = rng.Randf() < 0.5f,
        };
        holder.AddChild(pit);
        ground.AddChild(holder);
        TreeExiting += holder.QueueFree;
        pit.Play("form");

        // Loop-seam-free still of the same set (its own flame positions, not
        // rest frames pasted over the animated lava).
        pitLava = new Sprite2D
        {
            Texture = GD.Load<Texture2D>("res://art/kit/fx/fx_fire_pit_still.webp"),
            Centered = false,
            Offset = pit.Offset,
            Scale = pit.Scale,
            TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
            Visible = false,
            FlipH = pit.FlipH,
            Material = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/fire_pit.gdshader") },
        };
        ((ShaderMaterial)pitLava.Material).SetShaderParameter("seed", rng.Randf() * 50f);
        holder.AddChild(pitLava);
        // The swap happens only when "form" ends on its last frame, that is after a forward play.
        // The backwards play started in End ends on frame 0, and by then pitLava is null.
        pit.AnimationFinished += () =>
        {
            if (pitLava is null || pit.Frame != pit.SpriteFrames.GetFrameCount("form") - 1) return;
            pitLava.Visible = true;
            pit.Visible = false;
        };

        // The pillar keeps its uncapped r, so the explosion spans 0.9 r.
        if (burst) Fx.Explosion(parent, Position, r * 0.9f, DamageType.Fire);

        // Small ember drift so a patch that never reaches the lava set still
        // reads as smoldering.
        particles = new CpuParticles2D
        {
            Amount = 12,
            Lifetime = 0.7,
            Texture = art.Texture("glow", 0.6f),
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            EmissionRectExtents = new Vector2(r * 0.7f, r * 0.35f),
            Gravity = new Vector2(0, -110),
            InitialVelocityMin = 10, InitialVelocityMax = 40,
            Spread = 15,
            Direction = Vector2.Up,
            ScaleAmountMin = 0.1f, ScaleAmountMax = 0.22f,
            ColorRamp = FlameRamp(),
        };
        AddChild(particles);
        // True tells Build that the fire kind is fully built.
        return true;
    }

    /// <summary>
    /// Shares the pool, holder and grow-in layout of the lava fallback, with a different shader,
    /// tint and particles.
    /// </summary>
    private void BuildAura(float r, Node parent, Node ground)
    {
        var icy = kind == AreaKind.Frost;
        var poolSize = new Vector2(r * 2.1f, r * 2.1f * 0.6f);
        // Heal pool keeps the shared sanctuary shader; ice gets its own
        // frost patch shader.
        poolMat = new ShaderMaterial { Shader = GD.Load<Shader>(icy ? "res://shaders/frost_patch.gdshader" : "res://shaders/sanctuary.gdshader") };
        // Only the frost and sanctuary shaders are loaded here, and neither gets a "heat"
        // parameter.
        poolMat.SetShaderParameter("seed", rng.Randf() * 10.0f);

        var holder = new Node2D { Position = Position };
        pool = new ColorRect { Size = poolSize, Position = -poolSize / 2, Material = poolMat, MouseFilter = Control.MouseFilterEnum.Ignore };
        holder.AddChild(pool);
        // The glow disc stays — as backlight behind the pool, not an object
        // squatting on top of it.
        glow = App.I.Art.Sprite("glow");
        // Frost is tinted pale blue and sanctuary warm gold.
        glow.Modulate = icy ? new Color(0.6f, 0.9f, 1f, 0.55f) : new Color(1f, 0.85f, 0.4f, 0.6f);
        glow.Scale *= r / 52f * new Vector2(1, 0.6f);
        holder.AddChild(glow);
        ground.AddChild(holder);
        TreeExiting += holder.QueueFree;

        holder.Scale = new Vector2(0.2f, 0.2f);
        // Frost snaps in over 0.25 s, and sanctuary grows over 0.5 s.
        holder.CreateTween().TweenProperty(holder, "scale", Vector2.One, icy ? 0.25f : 0.5f)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);

        if (icy)
        {
            // Frost opens with an Arrow-typed explosion and a wide pale splinter burst (2.6 r).
            Fx.Explosion(parent, Position, r, DamageType.Arrow);
            Fx.Burst(parent, Position, new Color("e8fbff"), 24, r * 2.6f, "splinter", 1.1f, 0.6f, 120, 180);
            // Drifting snow over the patch.
            particles = new CpuParticles2D
            {
                Amount = 14,
                Lifetime = 1.2,
                Texture = App.I.Art.Texture("glow", 0.6f),
                EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
                EmissionRectExtents = new Vector2(r * 0.8f, r * 0.4f),
                Gravity = new Vector2(10, 40),
                InitialVelocityMin = 5, InitialVelocityMax = 20, Spread = 180,
                ScaleAmountMin = 0.06f, ScaleAmountMax = 0.12f,
                Position = new Vector2(0, -40),
                ColorRamp = SnowRamp(),
            };
        }
        else
        {
            // The column is 7 times the sprite's height and r/70 of its width. It starts fully
            // transparent and fades in to 0.45 alpha.
            beam = App.I.Art.Sprite("glow");
            beam.Modulate = new Color(1f, 0.92f, 0.6f, 0);
            beam.Scale *= new Vector2(r / 70f, 7f);
            // This lifts the column by 35% of its scaled height, so most of it stands above the
            // patch.
            beam.Position = new Vector2(0, -beam.Texture.GetSize().Y * beam.Scale.Y * 0.35f);
            AddChild(beam);
            beam.CreateTween().TweenProperty(beam, "modulate:a", 0.45f, 0.4f);

            Fx.Burst(parent, Position, new Color("fff1a0"), 20, r * 1.6f, "spark", 0.55f, 0.6f, -80, 180);
            particles = new CpuParticles2D
            {
                Amount = 18,
                Lifetime = 1.1,
                Texture = App.I.Art.Texture("spark"),
                EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
                EmissionRectExtents = new Vector2(r * 0.75f, r * 0.38f),
                Gravity = new Vector2(0, -70),
                InitialVelocityMin = 10, InitialVelocityMax = 30,
                Spread = 20,
                Direction = Vector2.Up,
                ScaleAmountMin = 0.2f, ScaleAmountMax = 0.35f,
                ColorRamp = MoteRamp(),
            };
        }
        // Both branches assign particles before this line, so the emitter is always present for
        // these kinds.
        AddChild(particles);
    }

    /// <summary>
    /// SetColor on indices 0 and 1 rewrites the two points a new Gradient starts with. AddPoint
    /// inserts the peak, so flakes fade in, peak at 30% of their life and fade out.
    /// </summary>
    private static Gradient SnowRamp()
    {
        var g = new Gradient();
        g.SetColor(0, new Color(1f, 1f, 1f, 0));
        g.SetColor(1, new Color(0.8f, 0.92f, 1f, 0));
        g.AddPoint(0.3f, new Color(0.95f, 0.99f, 1f, 0.9f));
        return g;
    }

    /// <summary>
    /// The same shape as SnowRamp, peaking earlier at 25%, from pale to amber.
    /// </summary>
    private static Gradient MoteRamp()
    {
        var g = new Gradient();
        g.SetColor(0, new Color(1f, 1f, 0.85f, 0));
        g.SetColor(1, new Color(1f, 0.8f, 0.3f, 0));
        g.AddPoint(0.25f, new Color(1f, 0.95f, 0.6f, 0.95f));
        return g;
    }

    /// <summary>
    /// Opaque at birth, half-faded orange at mid-life and transparent deep red at death.
    /// </summary>
    private static Gradient FlameRamp()
    {
        var g = new Gradient();
        g.SetColor(0, new Color(1f, 0.9f, 0.5f, 0.9f));
        g.SetColor(1, new Color(0.6f, 0.15f, 0.05f, 0));
        g.AddPoint(0.5f, new Color(1f, 0.45f, 0.1f, 0.6f));
        return g;
    }

    public override void _Process(double delta)
    {
        time += (float)delta;
        // At most one arrow spawns per frame, once more than 0.08 s have gathered. That is about
        // 12 per second, and fewer when frames are long.
        if (kind == AreaKind.ArrowRain && time > 0.08f)
        {
            time = 0;
            // With radius 60, targets fall within ±60 horizontally and ±30 vertically.
            var target = Position + new Vector2(rng.RandfRange(-radius, radius), rng.RandfRange(-radius * 0.5f, radius * 0.5f));
            // Flights come in at a slant from the upper left — never a
            // straight vertical drop.
            var dir = new Vector2(120, 420);
            var arrow = App.I.Art.Sprite("arrow");
            // Each arrow starts 120 left of and 420 above its target, rotated to face along that
            // path.
            arrow.Position = target + new Vector2(-dir.X, -dir.Y);
            arrow.Rotation = dir.Angle();
            fxParent.AddChild(arrow);
            var t = arrow.CreateTween();
            // The arrow flies in over 0.25 s, then its callback throws three splinters at the
            // impact point and frees it.
            t.TweenProperty(arrow, "position", target, 0.25);
            t.TweenCallback(Callable.From(() =>
            {
                Fx.Burst(fxParent, target, new Color("e8d6a8"), 3, 80, "splinter", 0.4f, 0.25f, 300, 180);
                arrow.QueueFree();
            }));
        }
    }

    public void End()
    {
        // Emission stops first, so existing particles live out their lifetime during the fade.
        if (particles != null) particles.Emitting = false;
        // One tween holds every step, so the final QueueFree waits for the longest sequential
        // chain.
        var t = CreateTween();
        if (pit != null)
        {
            // Extinguished: the flame plays back into smoke and fades away.
            if (pitLava != null) pitLava.Visible = false;
            // Clearing this makes the AnimationFinished handler return early when the backwards
            // play ends.
            pitLava = null;
            pit.Visible = true;
            pit.PlayBackwards("form");
            if (glow != null) t.TweenProperty(glow, "modulate:a", 0f, 0.4);
            // The pit fades over 0.3 s, starting 0.25 s into the backwards play.
            t.Parallel().TweenProperty(pit, "modulate:a", 0f, 0.3).SetDelay(0.25);
        }
        else if ((kind == AreaKind.Sanctuary || kind == AreaKind.Frost) && poolMat != null)
        {
            // Both sanctuary and frost_patch shaders fade out through "fade".
            t.TweenMethod(Callable.From<float>(v => poolMat.SetShaderParameter("fade", v)), 0f, 1f, 0.7);
            if (glow != null) t.Parallel().TweenProperty(glow, "modulate:a", 0f, 0.6);
            if (beam != null) t.Parallel().TweenProperty(beam, "modulate:a", 0f, 0.4);
        }
        else if (poolMat != null && pool != null)
        {
            // Cool the lava through the shader parameter, then fade the pool.
            t.TweenMethod(Callable.From<float>(v => poolMat.SetShaderParameter("cool", v)), 0f, 1f, 0.5);
            if (glow != null) t.Parallel().TweenProperty(glow, "modulate:a", 0f, 0.5);
            t.TweenProperty(pool, "modulate:a", 0f, 0.6);
        }
        else
        {
            // Arrow rain has no pool rect; fade its emitter node.
            t.TweenProperty(this, "modulate:a", 0f, 0.6);
        }
        // Freeing this node raises TreeExiting, which also frees the holder on the ground node.
        t.TweenCallback(Callable.From(QueueFree));
    }
}
