/*
 * Spawns short-lived battle visuals (particle bursts, kit animations, slash and lightning lines,
 * floating labels) as children of a caller-supplied node. It also defines two self-drawing nodes:
 * a dashed range ring and a pill-shaped health bar. Most Fx helpers free their node through a
 * particle Finished signal or a final tween callback. KitLoop is the exception: it hands its
 * looping sprite to the caller. Textures, sprites and frame sets all come from App.I.Art.
 * HealthBar instances share one static cache of style boxes.
 */
using System;
using System.Collections.Generic;
using Godot;
using SpellStone.Game.Battle;
using SpellStone.Game.Ui;
using SpellStone.Sim.Data;
using static SpellStone.Game.Ui.UiKit;

namespace SpellStone.Game.Battle;

/// <summary>
/// Particle/tween presets used everywhere. Soft white sprites get tinted by theme color.
/// </summary>
public static class Fx
{
    /// <summary>
    /// Arms not listed here, including any damage type added later, fall through to plain white.
    /// </summary>
    public static Color ColorOf(DamageType type) => type switch
    {
        DamageType.Arrow => new Color("e8d6a8"),
        DamageType.Lightning => new Color("f4f1ea"),
        DamageType.Blast => new Color("d8b27a"),
        DamageType.Fire => new Color("ff8a2a"),
        DamageType.Frost => new Color("9fe2ff"),
        DamageType.Pure => new Color("d6b8ff"),
        _ => new Color("ffffff"),
    };

    /// <summary>
    /// Every particle texture goes through the same App.I.Art lookup, with the same 1.5 argument
    /// the Sprite calls below use.
    /// </summary>
    private static Texture2D Tex(string name) => App.I.Art.Texture(name, 1.5f);

    /// <summary>
    /// Speed gives the top of the launch range and 40% of it the bottom, so speed 180 yields 72 to
    /// 180. Scale 0.5 with scaleVariance 0.5 yields sizes of 0.25 to 0.5. Positive gravity pulls
    /// down, because Godot 2D's Y axis points down.
    /// </summary>
    public static CpuParticles2D Burst(Node parent, Vector2 pos, Color color, int amount = 14, float speed = 180,
        string texture = "spark", float scale = 0.5f, float lifetime = 0.5f, float gravity = 320, float spread = 180,
        Vector2? direction = null, float scaleVariance = 0.5f)
    {
        var p = new CpuParticles2D
        {
            Position = pos,
            Emitting = false,
            OneShot = true,
            Amount = amount,
            Lifetime = lifetime,
            Explosiveness = 0.95f,
            Texture = Tex(texture),
            Spread = spread,
            Direction = direction ?? Vector2.Up,
            InitialVelocityMin = speed * 0.4f,
            InitialVelocityMax = speed,
            Gravity = new Vector2(0, gravity),
            ScaleAmountMin = scale * (1 - scaleVariance),
            ScaleAmountMax = scale,
            Color = color,
            ColorRamp = Fade(color),
            ZIndex = 5,
        };
        // Emitting is false in the initializer and is switched on only after parenting. Finished
        // then frees the node, so a returned reference is only valid until the burst ends.
        parent.AddChild(p);
        p.Emitting = true;
        p.Finished += p.QueueFree;
        return p;
    }

    /// <summary>
    /// A new Gradient has two points, at offsets 0 and 1. Overwriting them fades each particle from
    /// the full colour to the same colour at zero alpha over its lifetime.
    /// </summary>
    private static Gradient Fade(Color c)
    {
        var g = new Gradient();
        g.SetColor(0, c);
        g.SetColor(1, new Color(c, 0));
        return g;
    }

    /// <summary>Hit spark at a target: small per damage type.</summary>
    public static void Impact(Node parent, Vector2 pos, DamageType type, bool big = false)
    {
        var c = ColorOf(type);
        // Lightning and Blast have no arm of their own and take the default small spark.
        switch (type)
        {
            case DamageType.Fire:
                // Negative gravity makes heat sparks float upward. Only Fire and Frost scale their
                // count with big.
                Burst(parent, pos, c, big ? 22 : 10, 160, "spark", 0.45f, 0.45f, gravity: -120);
                break;
            case DamageType.Frost:
                Burst(parent, pos, c, big ? 18 : 9, 200, "splinter", 0.9f, 0.5f, gravity: 260);
                break;
            case DamageType.Pure:
                // Zero gravity sends Pure sparks out in straight lines, and the short 0.25 s
                // lifetime keeps them tight.
                Burst(parent, pos, c, 8, 240, "spark", 0.5f, 0.25f, gravity: 0);
                break;
            case DamageType.Arrow:
                // Heavy gravity makes Arrow splinters drop almost at once.
                Burst(parent, pos, c, 5, 120, "splinter", 0.5f, 0.3f, gravity: 400);
                break;
            default:
                Burst(parent, pos, c, 6, 130, "spark", 0.4f, 0.3f, gravity: 200);
                break;
        }
    }

    /// <summary>
    /// A one-shot AnimatedSprite2D at <paramref name="pos"/>, scaled so that <c>radius</c> is the visual's
    /// outer radius in pixels; it fades out after <paramref name="hold"/> seconds once the animation ends.
    /// </summary>
    public static bool KitEffect(Node parent, string name, Vector2 pos, float radius = 100, float hold = 0.15f, int z = 4)
    {
        // When the art has no frames for name, the method returns false and adds nothing. Blast
        // ignores this result.
        var art = App.I.Art;
        var sf = art.Frames(name);
        if (sf is null) return false;
        // Radius is taken relative to 100 px. With AnimScale 0.8 and radius 150, the sprite scale
        // is 0.8 * 1.5 = 1.2.
        var s = art.AnimScale(name) * radius / 100f;
        var anim = new AnimatedSprite2D
        {
            SpriteFrames = sf,
            Centered = false,
            Offset = art.AnimOffset(name),
            Scale = Vector2.One * s,
            Position = pos,
            ZIndex = z,
            TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
            FlipH = GD.Randf() < 0.5f,
        };
        parent.AddChild(anim);
        anim.Play("play");
        // The frames need a "play" animation. When it ends, the sprite holds for hold seconds,
        // fades alpha over 0.35 s, then frees itself. The tween is created on the sprite, so it
        // goes away with it.
        anim.AnimationFinished += () =>
        {
            var k = anim.CreateTween();
            k.TweenInterval(hold);
            k.TweenProperty(anim, "modulate:a", 0f, 0.35);
            k.TweenCallback(Callable.From(anim.QueueFree));
        };
        return true;
    }

    /// <summary>Endless looping animation, started on a random frame.</summary>
    public static AnimatedSprite2D KitLoop(Node parent, string name, Vector2 pos, float scale = 1f, int z = 4)
    {
        var art = App.I.Art;
        var sf = art.Frames(name);
        // Returns null when frames are missing. Otherwise the loop never ends on its own, and the
        // caller owns the returned sprite.
        if (sf is null) return null;
        var anim = new AnimatedSprite2D
        {
            SpriteFrames = sf,
            Centered = false,
            Offset = art.AnimOffset(name),
            Scale = Vector2.One * art.AnimScale(name) * scale,
            Position = pos,
            ZIndex = z,
            TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
        };
        parent.AddChild(anim);
        anim.Play("loop");
        // Math.Max(1, …) stops a modulo by zero when "loop" has no frames. In that case the start
        // frame is just 0.
        anim.Frame = (int)(GD.Randi() % (uint)Math.Max(1, sf.GetFrameCount("loop")));
        return anim;
    }

    /// <summary>
    /// Blast landing: <c>fx_crack</c> drawn on the ground node, then <c>fx_blast</c> over it.
    /// </summary>
    public static void Blast(Node parent, Node ground, Vector2 pos, float radius)
    {
        // The crack goes on the ground node at z 0, capped at radius 100, and holds 0.9 s so it
        // outlasts the blast drawn over it.
        KitEffect(ground, "fx_crack", pos, Mathf.Min(radius, 100), 0.9f, z: 0);
        KitEffect(parent, "fx_blast", pos, radius);
    }

    /// <summary>Expanding shockwave + debris for big blasts.</summary>
    public static void Explosion(Node parent, Vector2 pos, float radius, DamageType type)
    {
        // The ring starts at scale 0.1. Target = 0.1 * (radius / 60) * 10 = radius / 60, so radius
        // 120 gives 2.0, and Y is squashed to 0.55 of that (1.1) for a flat ellipse.
        var ring = App.I.Art.Sprite("ring", 1.5f);
        ring.Position = pos;
        ring.Modulate = ColorOf(type) with { A = 0.9f };
        ring.Scale = Vector2.One * 0.1f;
        ring.ZIndex = 4;
        parent.AddChild(ring);
        var target = ring.Scale * (radius / 60f) * 10f;
        // SetParallel runs the scale and fade tweens together. Chain waits for both (0.35 s)
        // before freeing.
        var t = ring.CreateTween().SetParallel();
        t.TweenProperty(ring, "scale", new Vector2(target.X, target.Y * 0.55f), 0.35).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        t.TweenProperty(ring, "modulate:a", 0f, 0.35);
        t.Chain().TweenCallback(Callable.From(ring.QueueFree));

        // Smoke is drawn for every type. Fire and Blast add sparks, Blast adds debris, and Frost
        // adds shards. Lightning, Arrow and Pure get smoke only.
        Burst(parent, pos, new Color(0.85f, 0.8f, 0.72f, 0.8f), 10, radius * 1.4f, "smoke", 1f, 0.7f, gravity: -40);
        if (type == DamageType.Fire || type == DamageType.Blast)
            Burst(parent, pos, new Color("ffb347"), 16, radius * 2.2f, "spark", 0.5f, 0.5f, gravity: 300);
        if (type == DamageType.Blast)
            Burst(parent, pos, new Color("8a7a66"), 10, radius * 2.4f, "splinter", 0.9f, 0.6f, gravity: 700);
        if (type == DamageType.Frost)
            Burst(parent, pos, new Color("bfeeff"), 22, radius * 2f, "splinter", 1f, 0.7f, gravity: 200);
    }

    /// <summary>Sword slash: thick fading crescent over ~0.25s.</summary>
    public static void Slash(Node parent, Vector2 pos, Color color, float delay, RandomNumberGenerator rng)
    {
        // Thick crescent arc, drawn once and held while it fades.
        var line = new Line2D
        {
            Width = 16,
            DefaultColor = color,
            Antialiased = true,
            ZIndex = 6,
            Position = pos,
            BeginCapMode = Line2D.LineCapMode.Round,
            EndCapMode = Line2D.LineCapMode.Round,
            WidthCurve = new Curve(),
            Rotation = rng.RandfRange(-0.9f, 0.9f),
            Modulate = new Color(1, 1, 1, 0),
        };
        // The width curve tapers from 0.1 at the ends to full width in the middle, which shapes
        // the crescent.
        line.WidthCurve.AddPoint(new Vector2(0.0f, 0.1f), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        line.WidthCurve.AddPoint(new Vector2(0.5f, 1.0f), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        line.WidthCurve.AddPoint(new Vector2(1.0f, 0.1f), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        // Nine points span angles −0.8 to 0.8 rad. The middle one lands at (0, 0); the ends land
        // near (±43, 7.3), since sin 0.8 * 60 ≈ 43 and 24 − cos 0.8 * 24 ≈ 7.3.
        for (var i = 0; i <= 8; i++)
        {
            var ang = Mathf.Lerp(-0.8f, 0.8f, i / 8f);
            line.AddPoint(new Vector2(Mathf.Sin(ang) * 60, -Mathf.Cos(ang) * 24 + 24));
        }
        parent.AddChild(line);
        // The line starts at alpha 0, so it stays invisible through the delay. It then pops in
        // over 0.03 s, fires a spark burst, fades out over 0.2 s, and frees itself.
        var t = line.CreateTween();
        t.TweenInterval(delay);
        t.TweenProperty(line, "modulate:a", 1f, 0.03);
        t.TweenCallback(Callable.From(() => Burst(parent, pos, color, 6, 160, "spark", 0.4f, 0.25f, gravity: 0)));
        t.TweenProperty(line, "modulate:a", 0f, 0.2);
        t.TweenCallback(Callable.From(line.QueueFree));
    }

    /// <summary>Lightning chain: jagged glowing bolt over ~0.25s.</summary>
    public static void Lightning(Node parent, Vector2 from, Vector2 to, RandomNumberGenerator rng)
    {
        // Two jagged bolts (glow + core), then it flashes out.
        for (var k = 0; k < 2; k++)
        {
            // Pass 0 draws a wide translucent violet glow and pass 1 a thin white core. The core
            // is added second, so it draws over the glow at the same z.
            var bolt = new Line2D
            {
                Width = k == 0 ? 14 : 5,
                DefaultColor = k == 0 ? new Color(0.7f, 0.55f, 1f, 0.45f) : new Color(1, 1, 1, 0.95f),
                JointMode = Line2D.LineJointMode.Round,
                BeginCapMode = Line2D.LineCapMode.Round,
                EndCapMode = Line2D.LineCapMode.Round,
                ZIndex = 6,
            };
            var segs = 7;
            // Jitter is applied along the line's perpendicular, so the bolt wobbles sideways
            // without stretching along its length.
            var dir = (to - from).Orthogonal().Normalized();
            for (var s = 0; s <= segs; s++)
            {
                var p = (float)s / segs;
                // Endpoints get no jitter, so the bolt meets from and to exactly. Each pass rolls
                // its own offsets, so glow and core do not line up perfectly.
                var jitter = s == 0 || s == segs ? 0 : rng.RandfRange(-22f, 22f);
                bolt.AddPoint(from.Lerp(to, p) + dir * jitter);
            }
            parent.AddChild(bolt);
            var tw = bolt.CreateTween();
            // Each bolt holds 0.05 s, fades over 0.18 s, then frees itself.
            tw.TweenProperty(bolt, "modulate:a", 0f, 0.18).SetDelay(0.05);
            tw.TweenCallback(Callable.From(bolt.QueueFree));
        }
        Burst(parent, to, new Color("e8d8ff"), 6, 180, "spark", 0.45f, 0.25f, gravity: 0);
    }

    public static void CoinPop(Node parent, Vector2 pos, int amount)
    {
        // coin icon to the left, amount to the right
        var root = new Node2D { Position = pos + new Vector2(0, -60), ZIndex = 20 };
        var icon = App.I.Art.Sprite("icon_coin", 1.5f);
        icon.Scale *= 0.32f;
        icon.Position = new Vector2(-22, 0);
        root.AddChild(icon);
        var lbl = Label($"+{amount}", 30, Gold, HeavyFont, 8, Ink, HorizontalAlignment.Left);
        lbl.Position = new Vector2(-6, -22);
        root.AddChild(lbl);
        parent.AddChild(root);
        var t = root.CreateTween().SetParallel();
        t.TweenProperty(root, "position:y", root.Position.Y - 60, 0.9).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        t.TweenProperty(root, "modulate:a", 0f, 0.4).SetDelay(0.5);
        // Chain waits for both parallel tweens (0.9 s) before freeing the root, icon and label
        // together.
        t.Chain().TweenCallback(Callable.From(root.QueueFree));
    }

    /// <summary>World-space floating label (damage numbers, status text).</summary>
    public static void FloatText(Node parent, Vector2 pos, string text, Color color, int size = 30)
    {
        var lbl = Label(text, size, color, HeavyFont, 8, Ink, HorizontalAlignment.Center);
        // The 160×40 box is centred horizontally on pos and sits 110 px above it.
        lbl.Position = pos + new Vector2(-80, -110);
        lbl.Size = new Vector2(160, 40);
        lbl.ZIndex = 20;
        parent.AddChild(lbl);
        // The pivot is set after Size is assigned, so the scale pop grows from the box's centre.
        lbl.PivotOffset = lbl.Size / 2;
        lbl.Scale = Vector2.One * 0.5f;
        var t = lbl.CreateTween();
        // The scale step (0.18 s, Back overshoot) runs alongside the 0.8 s rise. The 0.3 s fade
        // only starts after both finish, so the label lasts about 1.1 s.
        t.TweenProperty(lbl, "scale", Vector2.One, 0.18).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        t.Parallel().TweenProperty(lbl, "position:y", lbl.Position.Y - 40, 0.8);
        t.TweenProperty(lbl, "modulate:a", 0f, 0.3);
        t.TweenCallback(Callable.From(lbl.QueueFree));
    }

    /// <summary>
    /// Size scales count, speed and particle size together. The count is truncated, so size 0.5
    /// gives 6 particles and any size below 1/12 gives none.
    /// </summary>
    public static void Dust(Node parent, Vector2 pos, float size = 1f)
        => Burst(parent, pos, new Color(0.86f, 0.78f, 0.62f, 0.85f), (int)(12 * size), 160 * size, "smoke", 0.8f * size, 0.7f, gravity: -30);
}

/// <summary>
/// Dashed ring with a soft fill drawn at a unit's attack range. Set <see cref="Tint"/> to recolor.
/// </summary>
public partial class RangeCircle : Node2D
{
    public float Radius { get; set; } = 300;
    public Color Tint { get; set; } = new(1f, 0.95f, 0.7f);

    /// <summary>
    /// _Draw output is kept until the node redraws. A changed Radius or Tint appears once a redraw
    /// is queued.
    /// </summary>
    public override void _Draw()
    {
        // soft inner fill so it reads from across the board, then a thick outline
        DrawCircle(Vector2.Zero, Radius, Tint with { A = 0.12f });
        const int segs = 48;
        // Of 48 equal slices, only even ones are drawn. That gives 24 dashes, each Tau/48 rad
        // long, separated by gaps of the same size.
        for (var i = 0; i < segs; i += 2)
        {
            var a0 = i * Mathf.Tau / segs;
            var a1 = (i + 1) * Mathf.Tau / segs;
            DrawArc(Vector2.Zero, Radius, a0, a1, 6, Tint with { A = 0.7f }, 4, true);
        }
    }
}

/// <summary>
/// Bold pill-shaped health bar with a two-band fill, drawn in the unit's Node2D space.
/// </summary>
public partial class HealthBar : Node2D
{
    /// <summary>
    /// Fraction holds the last value drawn. Set compares against it to skip needless redraws.
    /// </summary>
    private float fraction = 1f;
    /// <summary>
    /// This cache is static, so every health bar shares one style box per colour and radius pair.
    /// </summary>
    private static readonly Dictionary<(Color, float), StyleBoxFlat> pills = new();
    public float Width { get; set; } = 56;
    public Color FillColor { get; set; } = new Color("7ad06a");
    public bool AlwaysVisible { get; set; }

    /// <summary>
    /// Set(1.2) clamps to 1 and hides the bar unless AlwaysVisible is set. Visibility is updated
    /// before the early return, so it stays correct even when no redraw happens.
    /// </summary>
    public void Set(float value)
    {
        value = Math.Clamp(value, 0, 1);
        Visible = AlwaysVisible || value < 0.999f;
        if (Mathf.Abs(value - fraction) < 0.001f) return;
        fraction = value;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // The track is 10 px tall and centred on the node origin. The outline is the same rect
        // grown by 2.5 px on every side.
        var t = new Rect2(-Width / 2, -5, Width, 10);
        DrawStyleBox(Pill(new Color("3d2a2a"), 3.5f), t.Grow(2.5f));          // dark outline
        DrawStyleBox(Pill(new Color("ae2f32"), 2.5f), t);                     // missing-HP red

        // top gloss over the whole track
        DrawRect(new Rect2(t.Position + new Vector2(1, 1), new Vector2(Width - 2, 2.4f)), new Color("ff6565"));

        var w = Width * fraction;
        // Below 1 px of fill, only the track is drawn. With Width 56 and fraction 0.01, w is 0.56.
        if (w < 1f) return;

        var fillRect = new Rect2(t.Position, new Vector2(w, 10));
        // colour band by fraction (overridable via FillColor for shields etc.)
        Color bright, mid, shade;
        // For the default green, fractions above 0.3 use green bands and 0.3 or below use orange.
        // A custom FillColor replaces all three bands in the next block anyway.
        if (fraction > 0.3f || FillColor != new Color("7ad06a"))
        {
            bright = new Color("e1ff7a");   // bright top
            mid = new Color("86d23a");      // mid tone
            shade = new Color("4aa86a");    // deeper shade
        }
        else
        {
            bright = new Color("ffe27a");
            mid = new Color("f2a83a");
            shade = new Color("c8682a");
        }
        if (FillColor != new Color("7ad06a"))
        {
            // Custom accent replaces all three bands
            mid = FillColor;
            bright = mid.Lightened(0.45f);
            shade = mid.Darkened(0.3f);
        }

        // Solid two-band fill: bright top band, mid body, darker bottom band — no gradient
        DrawStyleBox(Pill(mid, 2.5f), fillRect);
        // Bands are inset 1 px on each side. Math.Max keeps their width from going negative when w
        // is under 2.
        DrawRect(new Rect2(fillRect.Position + new Vector2(1, 0.8f), new Vector2(Math.Max(0, w - 2), 3.6f)), bright); // top band
        DrawRect(new Rect2(fillRect.Position + new Vector2(1, 7.8f), new Vector2(Math.Max(0, w - 2), 1.8f)), shade);  // bottom shade band
 
        // diagonal dashes give the fill texture (clipped to the filled width)
        for (var x = t.Position.X + 3; x < t.Position.X + w - 2; x += 9)
        {
            var x2 = Math.Min(x + 4, t.Position.X + w - 1);
            DrawLine(new Vector2(x, t.End.Y - 1), new Vector2(x2, t.Position.Y + 1), new Color(1, 1, 1, 0.16f), 2.2f);
        }
    }

    /// <summary>
    /// The corner radius is rounded up to whole pixels: 2.5 becomes 3 and 3.5 becomes 4. Cached
    /// boxes are shared, so changing one would change every bar using it.
    /// </summary>
    private static StyleBoxFlat Pill(Color color, float radius)
    {
        if (pills.TryGetValue((color, radius), out var box)) return box;
        box = new StyleBoxFlat { BgColor = color, AntiAliasing = true };
        box.SetCornerRadiusAll((int)Mathf.Ceil(radius));
        return pills[(color, radius)] = box;
    }
}
