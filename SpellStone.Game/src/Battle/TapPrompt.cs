using System;
using System.Collections.Generic;
using Godot;
using SpellStone.Game.Ui;
namespace SpellStone.Game.Battle;

/// <summary>A freeze is tapped out: a ring of ice cubes sits around the piece and each
/// landed tap chips one cube away. A pointing hand and "TAP!" words (or "HOLD!" when
/// hold-to-defrost is on) urge the player on, harder as time runs low.</summary>
public partial class TapPrompt : Node2D
{
    static readonly Color Ice = new("8fbffa"), IceInk = new("2859c5");

    const float Ring = 62f;
    readonly List<Sprite2D> cubes = new();   // around the ring; index 0 is the topmost
    Sprite2D hand;
    Label tap1, tap2;
    int chipped;
    float urgency, clock, punch;

    public override void _Ready()
    {
        hand = App.I.Art.Sprite("icon_tap", 1.5f); hand.Scale *= 0.68f;
        AddChild(hand);

        tap1 = Word(new Vector2(76, -52));
        tap2 = Word(new Vector2(96, -16));
        if (App.I.Settings.HoldToDefrost) { tap1.Text = "HOLD!"; tap1.Position = new Vector2(76, -34); tap2.Visible = false; }
        // Starting from zero scale lets the tween pop the prompt in.
        Scale = Vector2.Zero;
        CreateTween().TweenProperty(this, "scale", Vector2.One, .3f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
    }

    Label Word(Vector2 at)
    {
        var l = UiKit.Label("TAP!", 32, Ice, UiKit.HeavyFont, 7, IceInk);
        l.Position = at; l.Rotation = -0.16f; l.MouseFilter = Control.MouseFilterEnum.Ignore;
        AddChild(l);
        return l;
    }

    public void Set(int landed, int of, float chill)
    {
        urgency = chill;
        // The ring is built on the first call only, so a later call with a different count does
        // not resize it; a count of zero or less still gives one cube. With a count of 4 the cubes
        // sit at -90, 0, 90 and 180 degrees, starting at the top.
        if (cubes.Count == 0)   // the ring, once, sized to the freeze
            for (int i = 0; i < Math.Max(1, of); i++)
            {
                float a = -Mathf.Pi / 2 + Mathf.Tau * i / Math.Max(1, of);
                var c = App.I.Art.Sprite("icon_ice_cube", 1.5f); c.Scale *= 0.26f;
                c.Position = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Ring;
                // Moving each cube to child index 0 draws it behind the hand and the words.
                AddChild(c); MoveChild(c, 0);
                cubes.Add(c);
            }

        // Only cubes not yet chipped are burst, so calling this again with the same landed count
        // does nothing, and a landed count above the ring size stops at the last cube.
        for (; chipped < Math.Min(landed, cubes.Count); chipped++)
        {
            var c = cubes[chipped];   // burst it, then shrink it away
            Fx.Burst(this, c.Position, new Color(.85f, .96f, 1, 1), 5, 120f, "splinter", .35f, .3f, 300f, 180f, null, .5f);
            var tw = c.CreateTween();
            tw.TweenProperty(c, "scale", c.Scale * 1.4f, .05f);
            tw.TweenProperty(c, "scale", Vector2.Zero, .12f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.In);
        }
    }

    public void Punch() { punch = 1f; }

    public void Dismiss()   // the ring pops and gets out of the way
    {
        var tw = CreateTween();
        tw.TweenProperty(this, "scale", Vector2.One * 1.3f, .08f);
        tw.TweenProperty(this, "scale", Vector2.Zero, .18f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.In);
        tw.TweenCallback(Callable.From(QueueFree));
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        clock += dt;
        punch = MathF.Max(0, punch - dt * 6);
        float bob = Mathf.Sin(clock * (9f + urgency * 8f));   // the hand drills harder when there's less time
        hand.Position = new Vector2(2, 4 + MathF.Max(0, bob) * 6);
        hand.Rotation = -0.1f + MathF.Max(0, bob) * 0.12f;

        bool left = Mathf.Sin(clock * 10) > 0;   // which finger we're waiting on
        // Urgency below 0.5 keeps the words white, and at 1 they reach full glow; 0.75 gives
        // halfway.
        var hot = Colors.White.Lerp(new Color(1.35f, 1.35f, 1.35f), Mathf.Clamp((urgency - 0.5f) * 2, 0, 1));   // and it glows brighter as the clock dies
        tap1.Modulate = left ? hot : hot * new Color(.8f, .8f, .8f);
        tap2.Modulate = !left ? hot : hot * new Color(.8f, .8f, .8f);
        tap1.Scale = Vector2.One * (left ? 1.08f : 1f);
        tap2.Scale = Vector2.One * (!left ? 1.08f : 1f);

        for (int i = chipped; i < cubes.Count; i++)   // the cubes still standing jitter
            cubes[i].Rotation = Mathf.Sin(clock * 7 + i) * 0.08f * (0.4f + urgency);

        // The thump is applied only once the scale is above 0.5, so it does not take over from the
        // pop-in or pop-out tweens while they run; at punch 1 the scale is 1.18, and the punch
        // decays to zero in about a sixth of a second.
        if (Scale.X > 0.5f) Scale = Vector2.One * (1f + punch * 0.18f);   // thumped
    }

    public override void _Draw()
    {
        for (int i = 0; i < 5; i++)   // cold
            DrawCircle(new Vector2(2, 4), 46 - i * 4, new Color(0.9f, 0.96f, 1f, 0.16f + i * 0.04f));
        DrawArc(new Vector2(2, 4), 46, 0, Mathf.Tau, 48, new Color(0.16f, 0.35f, 0.77f, 0.6f), 3f, true);
    }
}
