/*
 * Builds and drives the on-screen body of one battle character. Build assembles a shadow, a scaled
 * Rig holding optional feet and wings, a Pose node with the body sprite or baked animation and any
 * weapon, and a health bar, then pops the whole node in. Each frame, Animate turns the
 * simulation's flags (moving, frozen, slowed, burning, stunned) into Rig placement and scale and
 * Pose offsets, rotation, scale and tint. For baked animations it picks the clip; otherwise
 * Attacks layers the windup, strike and hop curves. Attack, Flash and Special only set timers that
 * run from 1 down to 0 and are used up there. Die sets Dying, which stops Animate and blocks new
 * clips, and plays a tween that ends in QueueFree; Build must run before the other members, since
 * most use the nodes it creates.
 */
using System;
using Godot;
using SpellStone.Game.Ui;
using SpellStone.Sim;

namespace SpellStone.Game.Battle;

/// <summary>
/// Always-present readable body: WebP sprite for ground units, folded-paper
/// glider for the flyer, shadow underneath, walk bob, attack swings and
/// damage/death reactions.
/// </summary>
public partial class CharacterView : Node2D
{
    /// <summary>
    /// Animate eases faceX toward this value and multiplies the rig's horizontal scale by it, so -1
    /// mirrors the whole body.
    /// </summary>
    public int FacingSign { get; set; } = 1;
    /// <summary>
    /// Rig carries facing, overall scale, height and tint; Animate rewrites its scale every frame
    /// and Die tweens its position and rotation.
    /// </summary>
    protected Node2D Rig;
    protected Node2D Pose;       // attack/hit offsets; death motion lives on Rig
    protected Sprite2D Body;
    private Sprite2D footL, footR, wingL, wingR, shadow, weapon;
    private AnimatedSprite2D anim; // baked animated form; replaces Body when present
    /// <summary>
    /// Per-frame flaps and bobs multiply these build-time scales, so the changes never build up
    /// from frame to frame.
    /// </summary>
    private Vector2 wingScale = Vector2.One, shadowScale = Vector2.One;
    private HealthBar bar;
    private CpuParticles2D embers;
    private Sprite2D dizzy;
    private Sprite2D groundGlow;
    private CpuParticles2D handEmbers, crownEmbers;

    /// <summary>
    /// flash, hurt, strike and hop run from 1 down to 0 as they decay; phase drives the walk and
    /// flap cycles; windup eases toward a target taken from Charge.
    /// </summary>
    private float phase, flash, hurt, strike, strikeDuration = 0.3f, windup, hop;
    private bool strikeRanged;
    private Vector2 strikeDir;
    /// <summary>
    /// clock counts only unfrozen seconds. lastShot starts at -100 and clock starts between 0 and
    /// 10, so RecentlyShot is false at spawn for any window under 100 seconds.
    /// </summary>
    private float clock, lastShot = -100f;
    /// <summary>
    /// spawn runs from 0 to 1 during the pop-in; faceX is the smoothed facing value that Animate
    /// turns through.
    /// </summary>
    private float lift, rigScale = 1f, faceX, spawn;
    /// <summary>
    /// faced stays false until the first Animate, so the first frame snaps faceX to FacingSign
    /// instead of turning from zero.
    /// </summary>
    private bool flying, faced;

    public bool Dying { get; private set; }

    /// Build() records the art id so save/restore can re-ask the library
    /// for the same character.
    public string ArtId { get; private set; } = "";
    public bool Heroic { get; set; } // enemy critters at heroic art scale
    // Casters aim with the hand and release with a forward lunge instead of
    // folding an arm back to swing at something one tile away.
    public bool Caster { get; set; }
    // Element identity: hero casters carry an ember glow on the ground, the
    // hands, and the crown of the hood.
    public Color Accent { get; set; } = Colors.White;
    /// <summary>
    /// Anchor height times scale, in this node's units. It places the bar, crest, burn embers and
    /// stun star above the body.
    /// </summary>
    float bodyHeight;
    // Winding arm before a throw and lingering channel pose after.
    public float Charge { get; set; }
    public bool RangedStance { get; set; }
    public float Airborne { get; set; } // Brimtail's vertical bob while the Sandmaw holds him
    public float LastCooldown { get; set; }

    /// <summary>
    /// Call once, before Animate. scale applies to the rig and the shadow. feet is ignored for
    /// flyers and baked art, and a null wings id means no wings.
    /// </summary>
    public void Build(string art, float scale, bool isFlying, bool feet = true,
        string wings = null, float barWidth = 56f)
    {
        var lib = App.I.Art;
        ArtId = art;
        flying = isFlying;
        // lift raises the rig and is subtracted from every overlay's y, so the bar and effects sit
        // over a raised flyer.
        lift = flying ? Rules.FlyingTargetHeight : 0;
        rigScale = scale;
        phase = GD.Randf() * MathF.Tau; // desync a crowd so each body bobs alone
        clock = GD.Randf() * 10f;

        shadow = lib.Sprite("shadow");
        // The shadow is wider under ground units (1.1) than under flyers (0.8), and flyers'
        // shadows are fainter (alpha 0.5 against 0.8).
        shadow.Scale *= scale * (flying ? 0.8f : 1.1f);
        shadowScale = shadow.Scale;
        shadow.Modulate = new Color(1, 1, 1, flying ? 0.5f : 0.8f);
        AddChild(shadow);

        // Added after the shadow, so the rig draws above it.
        Rig = new Node2D { Position = new Vector2(0, -lift), Scale = Vector2.One * scale };
        AddChild(Rig);

        // Baked animated characters own their frames and motion.
        if (lib.IsAnimated(art)) { feet = false; wings = null; }

        if (feet && !flying)
        {
            footL = lib.Sprite("foot"); footR = lib.Sprite("foot");
            Rig.AddChild(footL); Rig.AddChild(footR);
        }
        if (wings != null)
        {
            wingR = lib.Sprite(wings);
            wingL = lib.Sprite(wings);
            // wingScale is taken from the right wing before the left is mirrored, so Animate can
            // rebuild both wings from the positive scale.
            wingScale = wingR.Scale;
            wingL.Scale = new Vector2(-wingL.Scale.X, wingL.Scale.Y);
            wingR.Position = new Vector2(10, -24);
            wingL.Position = new Vector2(-10, -24);
            // The left wing gets a cooler, darker tint than the right.
            wingL.Modulate = new Color(0.82f, 0.82f, 0.9f);
            Rig.AddChild(wingL); Rig.AddChild(wingR);
        }

        Pose = new Node2D();
        Rig.AddChild(Pose);
        Body = lib.Sprite(art);
        var frames = lib.Frames(art);
        if (frames != null)
        {
            // Body is still created and added to Pose, but hidden; the AnimatedSprite draws in its
            // place.
            Body.Visible = false;
            float animScale = lib.AnimScale(art);
            anim = new AnimatedSprite2D
            {
                SpriteFrames = frames, Centered = false, Offset = lib.AnimOffset(art),
                Scale = Vector2.One * animScale, Modulate = lib.Tint(art),
                TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
            };
            anim.Play("walk");
            // Start at a random point of the walk so a crowd doesn't step in unison.
            anim.Frame = (int)(GD.Randi() % (uint)Math.Max(1, frames.GetFrameCount("walk")));
            Pose.AddChild(anim);
        }
        // Weapons held behind sit under the body; front ones are added after it.
        string heldId = art + "_weapon";
        // The held weapon is looked up as art + "_weapon". Back weapons go into Pose before Body,
        // and front ones are added after it further down, so they draw on top.
        if (lib.Has(heldId))
        {
            weapon = lib.Sprite(heldId);
            weapon.Position = lib.Mount(art);
            if (!lib.IsFront(heldId)) Pose.AddChild(weapon);
        }
        Pose.AddChild(Body);
        if (anim != null)
        {
            var strip = lib.AnimFile(art, "walk");
            // The smoulder shader is attached only when the walk strip has a _glow.webp file
            // beside it.
            if (strip != null && GlowOf(strip) != null)
            {
                // Ember overlay that follows whichever clip is playing.
                var flare = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/smoulder.gdshader") };
                flare.SetShaderParameter("seed", GD.Randf() * 100);
                anim.Material = flare;
                // Each time the clip changes, this looks up the clip's file again and swaps in its
                // glow texture. A clip with no glow file keeps the texture it had before.
                Action applyGlow = () =>
                {
                    string clip = lib.AnimFile(art, (string)anim.Animation);
                    string g = clip == null ? null : GlowOf(clip);
                    if (g != null)
                        flare.SetShaderParameter("glow",
                            GD.Load<Texture2D>(g));
                };
                anim.AnimationChanged += applyGlow;
                // Called once right away so the starting walk clip has its glow before any clip
                // change happens.
                applyGlow();
            }
        }
        // A weapon with no parent is a front weapon that was skipped above, so it goes on after
        // Body.
        if (weapon != null && weapon.GetParent() == null) Pose.AddChild(weapon);
        // Index -1 moves the right wing to the end of Rig's children, so it draws over Pose and
        // the body while the left wing stays behind.
        if (wingR != null) Rig.MoveChild(wingR, -1);
        // We draw our own bar so it can sit high over a tall art box
        bodyHeight = lib.Anchor(art).Y * scale;
        // The bar sits 14 px above the scaled anchor and starts hidden. It is drawn at ZIndex 10
        // so it stays above the sprites, and callers reach it through Bar.
        bar = new HealthBar { Position = new Vector2(0, -lift - bodyHeight - 14), Width = barWidth, Visible = false, ZIndex = 10 };
        AddChild(bar);

        // Animate scales the rig by Lerp(0.3, 1, spawn), so the body starts at 30% size. The Back
        // ease briefly overshoots past full size.
        spawn = 0f; // pops in: small and dim, steps to full
        Modulate = new Color(1, 1, 1, 0);
        // Alpha fades in over 0.25 s while spawn grows over 0.4 s; both run in parallel.
        var tween = CreateTween().SetParallel();
        tween.TweenProperty(this, "modulate:a", 1f, 0.25);
        tween.TweenMethod(Callable.From((float v) => spawn = v), 0f, 1f, 0.4f)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
    }

    public HealthBar Bar => bar;

    /// <summary>
    /// A small dark crest over the torso, rimmed cream or gold, with a
    /// damage-type icon in the middle.
    /// </summary>
    public void RuneCrest(bool winged)
    {
        // The crest sits at 80% of the body height above the ground plus lift. It needs Build
        // first, because it reads lift and bodyHeight.
        var crest = new Node2D { Position = new Vector2(0, -lift - bodyHeight * 0.8f), ZIndex = 8 };
        Vector2[] span = winged
            ? new[] {
                new Vector2(-32, -8), new Vector2(-16, -2), new Vector2(0, -15), new Vector2(16, -2), new Vector2(32, -8),
                new Vector2(20, 10), new Vector2(0, 17), new Vector2(-20, 10) }
            : new[] {
                new Vector2(-17, -19), new Vector2(17, -19), new Vector2(19, 3), new Vector2(0, 22), new Vector2(-19, 3) };
        crest.AddChild(new Polygon2D { Polygon = span, Color = new Color(0.1f, 0.08f, 0.16f, 0.95f) });
        crest.AddChild(new Line2D { Points = span, Closed = true, Width = 2,
            DefaultColor = winged ? UiKit.Cream : UiKit.Gold });
        var mark = App.I.Art.Sprite(winged ? "icon_dmg_arrow" : "icon_dmg_lightning");
        // Fit the icon into a 25px box centred on the crest.
        mark.Centered = true;
        mark.Offset = Vector2.Zero;
        // Scales the icon's longer side to 25 px. A 100×50 texture gets 0.25 and ends up 25×12.5.
        mark.Scale = Vector2.One * (25f / Mathf.Max(mark.Texture.GetWidth(), mark.Texture.GetHeight()));
        crest.AddChild(mark);
        AddChild(crest);
    }

    /// <summary>
    /// flash drives the white tint and decays at 7 per second (about 0.14 s); hurt drives the
    /// knockback and decays at 5 per second (0.2 s).
    /// </summary>
    public void Flash() { flash = 1f; hurt = 1f; }

    /// <summary>
    /// clock pauses while frozen, so a frozen body's window does not run out.
    /// </summary>
    public bool RecentlyShot(float window) => clock - lastShot < window;

    /// <summary>Plays the baked attack clip, or winds the rig's strike up
    /// and snaps it out.</summary>
    public void Attack(Vector2 towards, bool ranged)
    {
        // Baked bodies play the attack clip from frame 0. Non-heroic ones stop here; heroic ones
        // go on to set the strike state and spawn the effects below.
        if (anim != null && !Dying)
        {
            anim.Play("attack");
            anim.Frame = 0;
            if (ranged) lastShot = clock;
            if (!Heroic) return;
        }

        // Attacks uses only the absolute X of this direction, because Rig's scale already mirrors
        // the body for facing.
        strikeDir = (towards - GlobalPosition).Normalized();
        strikeRanged = ranged;
        // Strike lengths: melee 0.36 s, caster ranged 0.42 s, other ranged 0.28 s.
        strikeDuration = !ranged ? 0.36f
                                 : Caster ? 0.42f : 0.28f;
        strike = 1f;
        windup = 0f;
        if (ranged) lastShot = clock;

        if (!Heroic) return;

        // The effects are placed under Rig, which applies rigScale again, so the unscaled height
        // is used. A bodyHeight of 120 at scale 1.5 gives 80; the 0.01 floor keeps the division
        // off zero.
        float bh = bodyHeight / Mathf.Max(0.01f, rigScale); // unscaled body height
        if (!ranged) Slash(bh);
        else if (Caster) Fx.Burst(Rig, Hand(bh), Accent, 12, 170, "spark", .55f, .35f);
        else Fx.Burst(Rig, Hand(bh) + new Vector2(10, 0), new Color(1, 0.97f, 0.88f, 0.95f),
                10, 320, "spark", .45f, .22f, 0, 18, Vector2.Right, .5f);
    }

    /// <summary>Hop and flash for a special move.</summary>
    public void Special() { hop = 1f; flash = 1f; }

    /// <summary>
    /// A point 20 px forward and 60% of the body height up, in Rig space.
    /// </summary>
    static Vector2 Hand(float bodyHeight) => new Vector2(20, -bodyHeight * 0.6f);

    /// <summary>Local point of the hand that releases a thrown ranged
    /// attack — the fireball's spawn point, so the projectile reads as
    /// leaving the caster instead of appearing over them.</summary>
    private static readonly Vector2 FireballFrom = new Vector2(85, -176);
    /// <summary>
    /// Pose.ToGlobal folds in the pose offsets and Rig's scale and mirroring, so the spawn point
    /// moves to the other side when the body turns.
    /// </summary>
    public Vector2 FireballPosition => Pose.ToGlobal(FireballFrom);

    // The hand that casts the hex.
    static readonly Vector2 HexHand = new Vector2(-54, -204);
    /// <summary>
    /// Mapped through Pose like the fireball point, so it follows facing and pose motion.
    /// </summary>
    public Vector2 HexHandPosition => Pose.ToGlobal(HexHand);

    /// <summary>Play a named clip from its first frame; guards missing clips.</summary>
    public void PlayMove(string name)
    {
        // Returns without effect when there is no baked animation, the body is dying, or the clip
        // is absent.
        if (anim == null || Dying || !anim.SpriteFrames.HasAnimation(name)) return;
        anim.Play(name);
        anim.Frame = 0;
    }

    /// <summary>The element's glow reads brighter for a moment.</summary>
    public void Flare()
    {
        // Works only when Build attached the glow ShaderMaterial. It tweens the shader's flare
        // parameter from 1 to 0 over 0.5 s.
        var mat = anim?.Material as ShaderMaterial;
        if (mat == null) return;
        CreateTween().TweenMethod(Callable.From((float v) =>
            mat.SetShaderParameter("flare", v)), 1f, 0f, 0.5f).SetEase(Tween.EaseType.Out);
    }

    /// <summary>The element's fire ramp (white-hot core to ash), shared so
    /// every body burns alike.</summary>
    public static Gradient EmberRamp()
    {
        // A new Gradient already has two points; SetColor overwrites both, and AddPoint inserts an
        // orange stop at 0.45. Each call builds a new Gradient.
        var grad = new Gradient();
        grad.SetColor(0, new Color(1f, 0.93f, 0.6f, 1f));
        grad.SetColor(1, new Color(1f, 0.25f, 0.05f, 0f));
        grad.AddPoint(0.45f, new Color(1f, 0.55f, 0.15f, 0.9f));
        return grad;
    }

    /// <summary>A small ember plume (hand glow / crown ring);
    /// additive, soft puffs that fade up and out.</summary>
    static CpuParticles2D Embers(Vector2 at, Vector2 extents, int amount, float lifetime, float rise) =>
        new()
        {
            Position = at, Amount = amount, Lifetime = lifetime,
            Texture = App.I.Art.Texture("glow", .5f),
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add },
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            EmissionRectExtents = extents,
            Direction = Vector2.Up, Spread = 25,
            Gravity = new Vector2(0, -rise),
            InitialVelocityMin = 15, InitialVelocityMax = 45,
            ScaleAmountMin = .1f, ScaleAmountMax = .22f,
            ColorRamp = EmberRamp(), Preprocess = lifetime,
            TangentialAccelMin = -20, TangentialAccelMax = 20,
        };

    /// <summary>Hand and crown embers plus a flickering glow on the ground
    /// for hero casters.</summary>
    public void Smoulder()
    {
        // These offsets are in Pose's local space, so the plumes follow pose motion and facing.
        // Animate switches them on only for baked bodies.
        handEmbers = Embers(new Vector2(-73, -200), new Vector2(8, 10), 14, 1.1f, 70);
        crownEmbers = Embers(new Vector2(0, -240), new Vector2(28, 5), 8, 1.3f, 50);
        Pose.AddChild(handEmbers);
        Pose.AddChild(crownEmbers);
        groundGlow = App.I.Art.Sprite("glow");
        groundGlow.Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
        groundGlow.Modulate = new Color(1f, 0.45f, 0.12f, 0.5f);
        // The ground glow is a child of this node, not Rig, so it neither flips nor bobs; rigScale
        // is applied to it here by hand.
        groundGlow.Scale *= new Vector2(1.9f, 0.7f) * rigScale;
        AddChild(groundGlow);
        // Just above the shadow, under the rig.
        MoveChild(groundGlow, shadow == null ? 0 : shadow.GetIndex() + 1);
    }

    /// <summary>The ember overlay that sits beside a WebP strip
    /// (name_glow.webp), or null when there is none.</summary>
    static string GlowOf(string strip)
    {
        // Swaps the ".webp" ending for "_glow.webp", so "ogre_walk.webp" becomes
        // "ogre_walk_glow.webp". Any other extension, or a file that does not exist, gives null.
        string glow = strip.EndsWith(".webp") ? strip.Substring(0, strip.Length - 5) + "_glow.webp" : null;
        if (glow == null || !ResourceLoader.Exists(glow)) return null;
        return glow;
    }

    private void Slash(float bh)
    {
        // The arc is parented to Rig at half the body height and 8 px forward, so it mirrors with
        // facing.
        var line = new Line2D { Width = 24, DefaultColor = Accent.Lerp(Colors.White, .7f),
            Antialiased = true, ZIndex = 2, Position = new Vector2(8, -bh * .5f),
            BeginCapMode = Line2D.LineCapMode.Round,
            WidthCurve = new Curve() }; // thick stroke, rounded tail
        // The width is thin at the start (0.1), widest at 0.6 along the arc, and tapers to 0.3.
        line.WidthCurve.AddPoint(new Vector2(0, .1f));
        line.WidthCurve.AddPoint(new Vector2(0.6f, 1f));
        line.WidthCurve.AddPoint(new Vector2(1, .3f));
        var grad = new Gradient();
        // Runs from transparent to white along the points, so the arc fades out toward its start.
        grad.SetColor(0, new Color(1, 1, 1, 0));
        grad.SetColor(1, Colors.White);
        line.Gradient = grad;
        // 13 points from -2.1 to 0.9 rad on a radius of 0.62 × bh. With bh = 100 the radius is 62,
        // and the middle point (i = 6) sits at -0.6 rad.
        float radius = bh * .62f;
        for (int i = 0; i <= 12; i++)
        {
            float ang = Mathf.Lerp(-2.1f, .9f, i / 12f);
            line.AddPoint(new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * radius);
        }
        // Starts at -0.5 rad, then in parallel swings to 0.35 rad over 0.2 s and fades over 0.22
        // s. The chained callback frees the line once both tweens finish.
        line.Rotation = -.5f;
        Rig.AddChild(line);
        var tween = line.CreateTween().SetParallel();
        // Follow-through: .35 rad past rest.
        tween.TweenProperty(line, "rotation", .35f, .2f)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        tween.TweenProperty(line, "modulate:a", 0f, .22f).SetEase(Tween.EaseType.In);
        tween.Chain().TweenCallback(Callable.From(line.QueueFree));
    }

    /// <summary>
    /// Per-frame clip choice while a baked character plays: the clip carries
    /// the motion, so the rig stays neutral; one-shot clips finish before
    /// walk or idle take over again.
    /// </summary>
    private void AnimateFrames(bool moving, bool still, bool frozen, bool slowed,
        float speed, ref Vector2 pos, ref float rot, ref Vector2 scl)
    {
        // Ground baked bodies throw away the walk, idle and hurt offsets computed earlier, so the
        // clip alone moves them. Flyers keep their bob, lean and flap squash.
        if (!flying)
        {
            pos = Vector2.Zero; rot = 0;
            scl = Vector2.One;
        }
        // Frozen stops the clip; slowed plays it at 60%.
        anim.SpeedScale = frozen ? 0f : slowed ? 0.6f : 1f;
        string current = (string)anim.Animation;
        bool oneShot = current == "attack" || current == "hurt" || current == "hex" || current == "stomp";
        // A one-shot still playing is left alone, with only the frozen or slowed speed and no walk
        // scaling.
        if (oneShot && anim.IsPlaying()) return;
        // Flyers always use the walk clip. Ground bodies walk only when moving and neither frozen
        // nor stunned; otherwise they idle.
        string want = moving && !still ? "walk" : flying ? "walk" : "idle";
        // Also restarts the wanted clip when the current one has ended, for example after a
        // one-shot finishes.
        if (current != want || !anim.IsPlaying())
            anim.Play(want);
        if (want == "walk")
            anim.SpeedScale *= WalkAnimationSpeed(speed);
    }

    /// <summary>
    /// Speed 100 gives 0.6 + 0.8 = 1.4. Speed 0 gives 0.6, clamped up to 0.7; speed 200 gives 2.2,
    /// clamped down to 1.6.
    /// </summary>
    public static float WalkAnimationSpeed(float speed) => Math.Clamp(0.6f + speed * 0.008f, 0.7f, 1.6f);

    public void Animate(float dt, bool moving, float speed, float hpFraction, bool frozen, bool slowed, bool burning, bool stunned)
    {
        // Once dying, the tweens started by Die own the rig, so nothing here may overwrite it.
        if (Dying) return;
        bar.Set(hpFraction);
        bool still = frozen || stunned;
        // phase advances at 7 + 0.04 × speed rad/s while moving and 2.2 rad/s at rest, times 0.6
        // when slowed. Frozen halts both phase and clock.
        if (!frozen) phase += dt * (moving ? 7f + speed * 0.04f : 2.2f) * (slowed ? 0.6f : 1f);
        if (!frozen) clock += dt;

        // Turn through a thin edge-on sliver instead of flipping at once.
        faceX = faced ? Mathf.MoveToward(faceX, FacingSign, dt * 9f) : FacingSign;
        faced = true;
        // Keeps the magnitude at 0.15 or more with the same sign, so the horizontal scale never
        // reaches zero mid-turn.
        float face = Mathf.Abs(faceX) < 0.15f ? (faceX < 0f ? -0.15f : 0.15f) : faceX;
        float grow = Mathf.Lerp(0.3f, 1f, spawn);
        // Rebuilt from rigScale, facing and spawn every frame, so any other write to Rig.Scale is
        // overwritten while alive.
        Rig.Scale = new Vector2(rigScale * face * grow, rigScale * grow);

        float step = Mathf.Sin(phase);
        Vector2 pos = Vector2.Zero;
        Vector2 scl = Vector2.One;
        float rot = 0f;
        if (flying)
        {
            float flap = frozen ? 0f : Mathf.Sin(phase * 2.6f);
            // The bob sums two sines, of 4 and 6 px, for up to about 10 px of drift.
            float bob = Mathf.Sin(phase * 2.6f + 0.9f) * 4f + Mathf.Sin(phase * 0.7f) * 6f;
            Rig.Position = new Vector2(0, -lift + bob * (frozen ? 0 : 1));
            rot = Mathf.Sin(phase * 0.7f + 1f) * 0.05f + (moving ? 0.06f : 0f);
            scl = new Vector2(1f - flap * 0.025f, 1f + flap * 0.035f);
            if (wingL != null && wingR != null)
            {
                float beat = flap * 0.75f;
                wingR.Rotation = -beat;
                wingL.Rotation = beat * 0.9f;
                // Wing height ranges from 82% to 100% of its build scale across the flap.
                float spread = 0.82f + 0.18f * Mathf.Abs(Mathf.Cos(phase * 2.6f));
                wingR.Scale = new Vector2(wingScale.X, wingScale.Y * spread);
                wingL.Scale = new Vector2(-wingScale.X * 0.92f, wingScale.Y * spread);
            }
            // The shadow shrinks as the flyer rises: a bob of 10 gives 0.88 of its base scale.
            if (shadow != null) shadow.Scale = shadowScale * (1f - bob * 0.012f);
        }
        else if (moving && !still)
        {
            // abs(sin) makes two bounces per cycle, each up to 6 px high.
            float up = Mathf.Abs(step);
            pos = new Vector2(0, -up * 6f);
            float down = 1f - up;
            // Squash on the contact, stretch at the top of the bob.
            scl = new Vector2(1f + down * 0.06f - up * 0.03f, 1f - down * 0.07f + up * 0.05f);
            // Walkers lean forward by 0.07 rad, rocking ±0.06 with the step.
            rot = 0.07f + step * 0.06f;
            if (shadow != null) shadow.Scale = shadowScale * (1f - up * 0.08f);
        }
        else
        {
            // Breathing follows clock rather than phase, so its rate does not depend on move
            // speed.
            float breath = Mathf.Sin(clock * 2.4f);
            scl = new Vector2(1f - breath * 0.015f, 1f + breath * 0.025f);
            if (shadow != null) shadow.Scale = shadowScale;
        }

        if (!flying)
        {
            // Ground rigs are lifted by Airborne every frame. Above 130 the shadow stays clamped
            // at half size; for example, 65 gives 0.75.
            Rig.Position = new Vector2(0, -Airborne);
            if (Airborne > 0f && shadow != null)
                shadow.Scale = shadowScale * Math.Clamp(1f - Airborne / 260f, 0.5f, 1f);
        }

        if (footL != null && footR != null)
        {
            // Feet swing ±9 px. Each foot lifts up to 6 px only on its own half of the step: step
            // > 0 lifts the left foot.
            int stride = moving && !still ? 9 : 0;
            int footLift = moving && !still ? 6 : 0;
            footL.Position = new Vector2(-8f + step * stride, -2f - Mathf.Max(0f, step) * footLift);
            footR.Position = new Vector2(8f - step * stride, -2f - Mathf.Max(0f, -step) * footLift);
            footL.Rotation = moving && !still ? -Mathf.Max(0f, step) * 0.35f : 0f;
            footR.Rotation = moving && !still ? -Mathf.Max(0f, -step) * 0.35f : 0f;
        }

        if (hurt > 0f)
        {
            // Squaring hurt makes the knockback drop quickly: at hurt 0.5 the push is only a
            // quarter, 1.75 px.
            float knock = hurt * hurt;
            pos += new Vector2(-7f * knock, 0);
            rot -= 0.16f * knock;
            scl *= new Vector2(1f + 0.1f * knock, 1f - 0.09f * knock);
            hurt = Mathf.Max(0f, hurt - dt * 5f);
        }

        // The base weapon swing: swaying with the step when walking, a slow wobble when idle, none
        // for flyers. Attacks may blend it out.
        float weaponRot = flying ? 0f : moving && !still ? -step * 0.18f : Mathf.Sin(clock * 1.7f) * 0.05f;
        // Flyers without a baked animation get no attack or hop poses.
        if (anim != null)
            AnimateFrames(moving, still, frozen, slowed, speed, ref pos, ref rot, ref scl);
        else if (!flying)
            Attacks(dt, moving, still, ref pos, ref rot, ref scl, ref weaponRot);

        Pose.Position = pos;
        Pose.Rotation = rot;
        Pose.Scale = scl;
        if (weapon != null) weapon.Rotation = weaponRot;

        var tint = Colors.White;
        // Channel values above 1 brighten. Frozen overrides slowed, and burning then multiplies on
        // top of either.
        if (frozen) tint = new Color(0.65f, 0.88f, 1.35f);
        else if (slowed) tint = new Color(0.75f, 0.9f, 1.2f);
        if (burning) tint *= new Color(1.25f, 0.9f + Mathf.Sin(phase * 3f) * 0.08f, 0.7f);
        if (flash > 0f)
        {
            // Blends toward an overbright white of 2.4; flash decays at 7 per second.
            tint = tint.Lerp(new Color(2.4f, 2.4f, 2.4f), flash);
            flash = Mathf.Max(0f, flash - dt * 7f);
        }
        Rig.Modulate = tint;

        // Embers only while walking or idle; they would float off an action clip.
        if (handEmbers != null && anim != null)
        {
            string clip = (string)anim.Animation;
            handEmbers.Emitting = crownEmbers.Emitting = !Dying && (clip == "walk" || clip == "idle");
        }
        if (groundGlow != null)
        {
            var glow = groundGlow.Modulate;
            // Alpha flickers between 0.28 and 0.56.
            glow.A = 0.42f + 0.08f * Mathf.Sin(clock * 9.1f) + 0.06f * Mathf.Sin(clock * 3.7f);
            groundGlow.Modulate = glow;
        }

        // Created the first frame the body burns, then kept; afterward only Emitting is toggled.
        if (burning && embers == null)
        {
            embers = new CpuParticles2D
            {
                Amount = 8, Lifetime = 0.6f,
                Texture = App.I.Art.Texture("spark", 1.5f),
                ScaleAmountMin = 0.2f, ScaleAmountMax = 0.35f,
                Gravity = new Vector2(0, -160),
                InitialVelocityMin = 10, InitialVelocityMax = 40,
                Spread = 60, Direction = Vector2.Up,
                Color = new Color("ff9a3a"),
                EmissionShape = CpuParticles2D.EmissionShapeEnum.Sphere,
                EmissionSphereRadius = 18,
                Position = new Vector2(0, -lift - bodyHeight * 0.5f),
            };
            AddChild(embers);
        }
        if (embers != null) embers.Emitting = burning;

        // Created the first time the body is stunned and hidden again when not stunned. It orbits
        // an 18×5 ellipse just above the body.
        if (stunned && dizzy == null)
        {
            dizzy = App.I.Art.Sprite("icon_star", 1.5f);
            dizzy.Scale *= 0.18f;
            AddChild(dizzy);
        }
        if (dizzy != null)
        {
            dizzy.Visible = stunned;
            // Driven by phase, so the star stops orbiting while the body is frozen.
            float spin = phase * 2f;
            dizzy.Position = new Vector2(Mathf.Cos(spin) * 18f, -lift - bodyHeight - 6f + Mathf.Sin(spin) * 5f);
        }
    }

    /// <summary>Windup and strike poses for the paper rig: melee swings
    /// forward, casters lunge with the hand, archers pull back; a special
    /// adds a crouch and hop.</summary>
    private void Attacks(float dt, bool moving, bool disabled, ref Vector2 pos, ref float rot, ref Vector2 scl, ref float weaponRot)
    {
        // The target is 0 while moving or disabled. Otherwise SmoothStep(0.45, 1, Charge) keeps
        // Charge below 0.45 at 0 and above 1 at 1. windup rises at 8 per second and falls at 5.
        float target = moving || disabled ? 0f : Mathf.SmoothStep(0.45f, 1f, Charge);
        windup = Mathf.MoveToward(windup, target, dt * (target > windup ? 8 : 5));

        float swing = 0f;
        if (strike > 0f)
        {
            // strike falls from 1 to 0 over strikeDuration, and t counts the elapsed share.
            strike = Mathf.Max(0f, strike - dt / strikeDuration);
            float t = 1f - strike;
            // swing eases to 1 in the first 18%, holds until 30%, then smooths back to 0. For a
            // 0.36 s melee strike, the snap lasts about 0.065 s and the hold ends near 0.108 s.
            swing = t < 0.18f ? Mathf.Ease(t / 0.18f, 0.4f) : t < 0.3f ? 1f : 1f - Mathf.SmoothStep(0.3f, 1f, t);
        }

        float amp = Heroic ? 1.35f : 1f;
        // Only the absolute X is used, because the mirroring comes from Rig's facing scale.
        var dir = new Vector2(Mathf.Abs(strikeDir.X), strikeDir.Y);
        float r, x, y, sx, sy, w;
        // While a strike runs, its own kind picks the pose set; otherwise RangedStance does. A
        // melee strike therefore uses the melee curves even in ranged stance.
        if (!(strike > 0f ? strikeRanged : RangedStance))
        {
            // Melee leans back during the windup and pitches forward and down the strike direction
            // on the swing.
            r = -0.3f * windup + 0.4f * swing;
            x = -5f * windup + 16f * swing * dir.X;
            y = 7f * swing * dir.Y - (Heroic ? 7f * swing : 0f);
            sx = 1f + 0.07f * windup - 0.08f * swing;
            sy = 1f - 0.08f * windup + 0.1f * swing;
            w = -1.25f * windup + 2.1f * swing;
        }
        else if (Caster)
        {
            // Casters rise and lean back while charging, then lunge forward on release.
            r = -0.2f * windup + 0.34f * swing;
            x = -5f * windup + 16f * swing;
            y = -14f * windup - 6f * swing;
            sx = 1f - 0.06f * windup + 0.08f * swing;
            sy = 1f + 0.12f * windup - 0.07f * swing;
            w = -0.45f * windup + 0.75f * swing;
        }
        else
        {
            // Archers pull back during both the windup and the release.
            r = -0.24f * windup - 0.16f * swing;
            x = -8f * windup - 12f * swing;
            y = 4f * windup - 5f * swing;
            sx = 1f + 0.1f * windup - 0.05f * swing;
            sy = 1f - 0.1f * windup + 0.08f * swing;
            w = -0.12f * windup + 0.2f * swing;
        }

        if (hop > 0f)
        {
            // hop decays at 1.8 per second, about 0.56 s in all. The first 18% is a crouch, then a
            // sine arc peaks 26 px up.
            hop = Mathf.Max(0f, hop - dt * 1.8f);
            float t = 1f - hop;
            float crouch = t < 0.18f ? t / 0.18f : 0f;
            float air = t < 0.18f ? 0f : Mathf.Sin((t - 0.18f) / 0.82f * MathF.PI);
            y -= 26f * air;
            sx += 0.12f * crouch - 0.06f * air;
            sy += -0.14f * crouch + 0.1f * air;
            r += Mathf.Sin(t * MathF.Tau) * 0.12f;
            w -= 0.9f * air;
        }

        // Heroic bodies multiply every offset by 1.35; for scale, only the change from 1 is
        // amplified.
        pos += new Vector2(x, y) * amp;
        rot += r * amp;
        scl *= new Vector2(1f + (sx - 1f) * amp, 1f + (sy - 1f) * amp);
        // The base weapon swing fades out as windup or swing grows, and the pose's own weapon
        // angle w is added on top.
        weaponRot = Mathf.Lerp(weaponRot, 0f, Mathf.Max(windup, swing)) + w;
    }

    /// <summary>
    /// Without a baked animation this is 1.
    /// </summary>
    public int DeathPoseCount => anim?.SpriteFrames.GetFrameCount("die") ?? 1;

    public void ShowDeathPose(int pose)
    {
        // Acts only while dying on a baked body, and clamps the pose into the die clip's frame
        // range.
        if (Dying && anim != null)
            anim.Frame = Math.Clamp(pose, 0, DeathPoseCount - 1);
    }

    /// <summary>
    /// Runs only once, because of the Dying check. leak skips all death motion and just fades the
    /// node out over 0.4 s before freeing it.
    /// </summary>
    public void Die(bool leak = false, float secondsPerFrame = 0f, float pauseBetweenFrames = 0f, bool manualPoses = false)
    {
        if (Dying) return;
        Dying = true;
        bar.Visible = false;
        if (embers != null) embers.Emitting = false;
        if (handEmbers != null) handEmbers.Emitting = crownEmbers.Emitting = false;
        if (dizzy != null) dizzy.Visible = false;

        var tween = CreateTween().SetParallel();
        if (leak)
        {
            tween.TweenProperty(this, "modulate:a", 0f, 0.4);
            tween.Chain().TweenCallback(Callable.From(QueueFree));
            return;
        }

        if (anim != null)
        {
            // The 1 fps floor keeps the speed math below from dividing by zero.
            float fps = Mathf.Max(1f, (float)anim.SpriteFrames.GetAnimationSpeed("die"));
            // Each frame lasts secondsPerFrame + pauseBetweenFrames. At 10 fps with 0.2 + 0.1,
            // SpeedScale is 1 / (10 × 0.3) ≈ 0.33.
            anim.SpeedScale = secondsPerFrame > 0f ? 1f / (fps * (secondsPerFrame + pauseBetweenFrames)) : 1f;
            anim.Play("die");
            // manualPoses holds the first frame, and ShowDeathPose steps through the rest.
            if (manualPoses) anim.Pause();
            int frames = anim.SpriteFrames.GetFrameCount("die");
            // With 5 frames, 0.2 s per frame and a 0.1 s pause: 5 × 0.2 + 4 × 0.1 = 1.4 s. Without
            // a per-frame time it is frames / fps.
            float length = secondsPerFrame > 0f
                ? frames * secondsPerFrame + Math.Max(0, frames - 1) * pauseBetweenFrames
                : frames / fps;
            Rig.Modulate = new Color(2.2f, 2.2f, 2.2f);
            tween.TweenProperty(Rig, "modulate", Colors.White, 0.18);
            if (flying)
                tween.TweenProperty(Rig, "position", new Vector2(0, -4), length)
                    .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
            // Embered heroes linger so the last glow can burn down.
            float linger = handEmbers != null ? 2.6f : 0f;
            // The fade starts 0.15 s before the clip ends, plus 2.6 s for embered heroes. With
            // length 1.4 that is a 3.85 s delay, then a 1.2 s fade.
            tween.Chain().TweenProperty(this, "modulate:a", 0f, handEmbers != null ? 1.2f : 0.45f)
                .SetDelay(Mathf.Max(0f, length - 0.15f) + linger);
            if (shadow != null)
                tween.Parallel().TweenProperty(shadow, "scale", shadowScale * 0.4f, 0.45);
            // Chained after the fade, so the node is freed only once it is invisible.
            tween.Chain().TweenCallback(Callable.From(QueueFree));
            return;
        }

        Rig.Modulate = new Color(2.4f, 2.4f, 2.4f);
        tween.TweenProperty(Rig, "modulate", Colors.White, 0.18);
        // back is the opposite of the facing sign, so the body falls away from where it faces.
        int back = -Math.Sign(Rig.Scale.X);
        float fall = flying ? 0.5f : 0.38f;
        if (flying)
        {
            tween.TweenProperty(Rig, "position", new Vector2(back * 14, -8), fall)
                .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
            tween.TweenProperty(Rig, "rotation", back * 2.4f, fall)
                .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
            if (wingL != null) tween.TweenProperty(wingL, "rotation", 1.1f, 0.2);
            if (wingR != null) tween.TweenProperty(wingR, "rotation", -1.1f, 0.2);
        }
        else
        {
            // Knocked up and back, then down onto the ground.
            tween.TweenProperty(Rig, "position", new Vector2(back * 10, -18), fall * 0.4f)
                .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
            // Chained after the upward knock. The rotation that follows runs in parallel with this
            // drop.
            tween.Chain().TweenProperty(Rig, "position", new Vector2(back * 18, 0), fall * 0.6f)
                .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
            tween.Parallel().TweenProperty(Rig, "rotation", back * 1.35f, fall)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.In);
        }
        // The burst gets GetParent() and this node's Position, so it is placed in the parent's
        // space rather than under this node, which is about to be freed.
        tween.Chain().TweenCallback(Callable.From(() => Fx.Burst(GetParent(),
            Position + new Vector2(back * 20, -bodyHeight * 0.3f), new Color(0.9f, 0.88f, 0.82f, 0.8f),
            9, 90, "smoke", 0.7f, 0.5f)));
        // Rig.Scale is read when Die is called, so the landing squash keeps the facing sign.
        tween.TweenProperty(Rig, "scale", new Vector2(Rig.Scale.X * 1.1f, Rig.Scale.Y * 0.85f), 0.12);
        tween.Chain().TweenProperty(this, "modulate:a", 0f, 0.35).SetDelay(0.15);
        if (shadow != null)
            tween.Parallel().TweenProperty(shadow, "scale", shadowScale * 0.4f, 0.35);
        tween.Chain().TweenCallback(Callable.From(QueueFree));
    }

    public void SetVisibleAlive(bool alive)
    {
        // Showing the body again resets Modulate to opaque white, which undoes any fade.
        Visible = alive;
        if (alive) Modulate = Colors.White;
    }
}
