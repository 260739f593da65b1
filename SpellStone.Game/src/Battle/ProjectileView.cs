/*
 * Draws one simulation projectile as a Godot node. Build picks a texture from the projectile's
 * kind and visual tag, scales it, may swap in a looping meteor effect, and adds a particle trail
 * for energy kinds. Sync runs each frame: it places the node between the previous and current sim
 * positions, lifts it by height and turns or spins the sprite. Detach moves the trail to the
 * parent so it can fade after this node is freed. Build must run before Sync, which uses the
 * sprite.
 */
using System;
using Godot;
using SpellStone.Sim;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Battle;

public partial class ProjectileView : Node2D
{
    private Sprite2D sprite;
    private CpuParticles2D trail;
    private ProjectileKind kind;
    private AnimatedSprite2D flyer;
    private Vector2 last;
    private float spin;

    public void Build(Projectile p)
    {
        // Kept so Sync can choose between spinning and facing the direction of travel.
        kind = p.Kind;
        string tex = p.Kind switch
        {
            ProjectileKind.Arrow or ProjectileKind.HeroArrow => p.Visual == "briar" ? "thorn" : "arrow",
            ProjectileKind.ThrownSpear => "spear",
            ProjectileKind.Bolt => p.Visual == "frost" ? "bolt_frost" : "bolt_fire",
            ProjectileKind.HeroBolt => p.DamageType == DamageType.Frost ? "hero_bolt_frost"
                : p.DamageType == DamageType.Fire ? "hero_bolt_holy" : "hero_bolt",
            ProjectileKind.Shell => p.Visual == "slab" ? "tower_thrower_4_ammo" : "boulder_shot",
            ProjectileKind.Meteor or ProjectileKind.GiantMeteor => "meteor",
            ProjectileKind.Charge => p.Visual == "frost_charge" ? "charge_frost" : "charge_blast",
            _ => "arrow",
        };
        sprite = App.I.Art.Sprite(tex);
        // Each multiplier applies on top of the scale Art.Sprite returned. Kind is checked before
        // Visual, so a meteor never gets the ballista or slab factor.
        if (p.Kind == ProjectileKind.GiantMeteor)
            sprite.Scale *= 2.2f;
        else if (p.Kind == ProjectileKind.Meteor)
            sprite.Scale *= 1.2f;
        else if (p.Visual == "ballista")
            sprite.Scale *= 1.7f;
        else if (p.Visual == "slab")
            sprite.Scale *= 0.75f;
        AddChild(sprite);

        if (p.Kind is ProjectileKind.Meteor or ProjectileKind.GiantMeteor)
        {
            var flame = Fx.KitLoop(this, "fx_meteor_fly", Vector2.Zero,
                p.Kind == ProjectileKind.GiantMeteor ? 2.6f : 1.5f);
            // When the loop exists, the static sprite is hidden but Sync still rotates it.
            if (flame != null)
            {
                sprite.Visible = false;
                flyer = flame;
            }
        }
        // Energy projectiles (bolts, hero bolts, meteors) carry trails.
        if (p.Kind is ProjectileKind.Bolt or ProjectileKind.HeroBolt or ProjectileKind.Meteor or ProjectileKind.GiantMeteor)
        {
            // Bolts use their damage-type colour, non-fire hero bolts gold, and meteors orange.
            // Only fire hero bolts reach the last branch, red.
            Color tint = p.Kind == ProjectileKind.Bolt ? Fx.ColorOf(p.DamageType)
                : p.Kind == ProjectileKind.HeroBolt && p.DamageType != DamageType.Fire ? new Color("ffd56a")
                : p.Kind == ProjectileKind.Meteor || p.Kind == ProjectileKind.GiantMeteor ? new Color("ff8a2a")
                : new Color("ff5a3d");
            bool big = p.Kind is ProjectileKind.Meteor or ProjectileKind.GiantMeteor;
            // LocalCoords is off, so particles stay where they were emitted while the node moves
            // on, which draws the streak.
            trail = new CpuParticles2D
            {
                Amount = big ? 30 : 16, Lifetime = big ? 0.5f : 0.3f, LocalCoords = false,
                Texture = App.I.Art.Texture(big ? "smoke" : "glow"),
                ScaleAmountMin = big ? 0.5f : 0.12f, ScaleAmountMax = big ? 0.9f : 0.22f,
                Gravity = Vector2.Zero, InitialVelocityMax = 10f,
                Color = tint with { A = 0.8f },
                ColorRamp = FadeRamp(tint),
            };
            AddChild(trail);
        }
        // A negative Elapsed marks a projectile not yet launched. Seeding last with PrevPos makes
        // the first Sync measure velocity from the launch point.
        Visible = p.Elapsed >= 0;
        Position = last = p.PrevPos.V();
    }

    private static Gradient FadeRamp(Color c)
    {
        var g = new Gradient();
        g.SetColor(0, c);
        // The particles fade from the tint to the same colour at zero alpha over their lifetime.
        g.SetColor(1, new Color(c, 0));
        return g;
    }

    public void Sync(Projectile p, float alpha, float dt, float targetHeight)
    {
        Visible = p.Elapsed >= 0;
        if (!Visible) return;
        // alpha 0 gives PrevPos and 1 gives Pos.
        var pos = p.PrevPos.V().Lerp(p.Pos.V(), alpha);
        float lift = p.Height;
        var drawPos = pos + new Vector2(0, -lift);
        if (p.Homing && targetHeight > 0)
        {
            float fromTarget = pos.DistanceTo(p.TargetPos.V());
            // Homing shots rise toward the target's height as they close in. At 500 units or more
            // there is no extra lift; at 250 units with targetHeight 40, 40 × 0.5 = 20 px more.
            drawPos.Y -= targetHeight * Math.Clamp(1f - fromTarget / 500f, 0, 1);
        }
        // Velocity is measured in drawn space, lift included, so arcing shots tilt along the arc.
        var vel = drawPos - last;
        last = drawPos;
        Position = drawPos;
        if (kind is ProjectileKind.Shell or ProjectileKind.Charge)
        {
            // Spins at 9 rad/s whatever the motion.
            spin += dt * 9f;
            sprite.Rotation = spin;
        }
        else if (vel.LengthSquared() > 0.01f)
        {
            sprite.Rotation = vel.Angle();
            if (flyer != null) flyer.Rotation = vel.Angle();
        }
    }

    /// Hands the trail back to the arena to fade.
    public void Detach()
    {
        if (trail != null)
        {
            // The trail stops emitting and moves to the parent at the same global position, so
            // live particles stay put. It is freed 0.1 s after one particle lifetime.
            trail.Emitting = false;
            RemoveChild(trail);
            GetParent()?.AddChild(trail);
            trail.GlobalPosition = GlobalPosition;
            var t = trail.CreateTween();
            t.TweenInterval(trail.Lifetime + 0.1f);
            t.TweenCallback(Callable.From(trail.QueueFree));
        }
        QueueFree();
    }
}
