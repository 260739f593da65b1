/*
 * Shows one level marker on the world map and its animations. Build must run first: it creates the
 * body node, the sprite, the label and the state-specific extras. Locked pins get a pulsing glow
 * and a bob, and Revealed pins are greyed with a "?" label. SetHover, DropIn and Wiggle then tween
 * either body or the pin itself.
 */
using System;
using Godot;
using SpellStone.Game.Ui;
using SpellStone.Meta;
using SpellStone.Sim.Data;

namespace SpellStone.Game.WorldMap;

public partial class MapPin : Node2D
{
    public static readonly Rect2 HitRect = new(-64, -290, 154, 310);
    private Node2D body;
    private Tween hoverTween;
    public int Level { get; private set; }
    public PinState State { get; private set; }

    public void SetHover(bool on)
    {
        // Killing the previous hover tween stops an unfinished enter animation from fighting the
        // exit animation.
        hoverTween?.Kill();
        hoverTween = CreateTween().SetParallel(true);
        // Coming-soon (Revealed) pins only tint on hover and never grow, so they read as not
        // clickable.
        bool grow = on && State != PinState.Revealed;
        hoverTween.TweenProperty(body, "scale", grow ? Vector2.One * 1.07f : Vector2.One, 0.15).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        hoverTween.TweenProperty(body, "modulate", on ? new Color(1.15f, 1.12f, 1.05f, 1) : Colors.White, 0.15);
    }

    public void Build(int level, PinState state, int stars, Mission won = Mission.Campaign)
    {
        Level = level; State = state;
        body = new Node2D(); AddChild(body);
        if (state == PinState.Locked)
        {
            // pulsing amber halo behind the base
            var glow = App.I.Art.Sprite("glow", 0.6f); glow.Modulate = new Color(1f, 0.85f, 0.4f, 0.75f); glow.Scale *= new Vector2(1.6f, 0.7f); AddChild(glow); MoveChild(glow, 0);
            // The glow loops forever, fading between alpha 0.75 and 0.25 with 0.8 s per leg.
            var pulse = glow.CreateTween().SetLoops(); pulse.TweenProperty(glow, "modulate:a", 0.25f, 0.8f).SetTrans(Tween.TransitionType.Sine); pulse.TweenProperty(glow, "modulate:a", 0.75f, 0.8f).SetTrans(Tween.TransitionType.Sine);
        }
        // Only completed levels show stars, and the count is clamped. For example, stars = 5 gives
        // 3, and any non-completed state gives 0.
        int filled = state == PinState.Completed ? Math.Clamp(stars, 0, 3) : 0;
        // Onslaught and Heroic wins take priority over the star count. A Campaign win with 3 stars
        // uses the filled staff, and anything else uses the empty staff.
        string art = state != PinState.Completed ? "pin_staff_empty"
            : won == Mission.Onslaught ? "pin_staff_onslaught"
            : won == Mission.Heroic ? "pin_staff_heroic"
            : filled == 3 ? "pin_staff_filled"
            : "pin_staff_empty";
        // If the chosen art name is not registered, the filled staff is used instead.
        var pin = App.I.Art.Sprite(App.I.Art.Has(art) ? art : "pin_staff_filled");
        // With 1 or 2 stars the empty staff is drawn through a shader. The shader is given the
        // filled texture and the star count, which lets it show partial progress.
        if (filled is 1 or 2)
        {
            var starShader = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/map_staff_stars.gdshader") };
            starShader.SetShaderParameter("filled_texture", App.I.Art.Texture("pin_staff_filled"));
            starShader.SetShaderParameter("stars", filled);
            pin.Material = starShader;
        }
        if (state == PinState.Revealed) pin.Modulate = new Color(.7f, .7f, .7f, 1f);
        body.AddChild(pin);
        var lbl = UiKit.Title(state == PinState.Revealed ? "?" : level.ToString(), 34);
        lbl.Size = new Vector2(80, 48); lbl.Position = new Vector2(-40, -286);
        body.AddChild(lbl);
        if (state == PinState.Revealed)
        {
            var soon = UiKit.Label("Coming soon", 26, UiKit.Cream, UiKit.HeavyFont, 8, UiKit.Ink, HorizontalAlignment.Center);
            soon.Size = new Vector2(200, 36); soon.Position = new Vector2(-100, 18); AddChild(soon);
        }
        else if (state == PinState.Locked)
        {
            // The next-to-play (Locked) bob loops on body position, which DropIn also tweens;
            // both write position:y at once if dropped while active.
            var t = body.CreateTween().SetLoops();
            t.TweenProperty(body, "position:y", -12f, 0.5).SetTrans(Tween.TransitionType.Sine);
            t.TweenProperty(body, "position:y", 0f, 0.5).SetTrans(Tween.TransitionType.Sine);
        }
    }

    /// <summary>
    /// Starts the body 420 units above its rest position and invisible. It then fades in over 0.15
    /// s while the body bounces down over 0.55 s.
    /// </summary>
    public void DropIn()
    {
        body.Position = new Vector2(0, -420);
        Modulate = new Color(1, 1, 1, 0);
        var t = CreateTween().SetParallel(true);
        t.TweenProperty(this, "modulate:a", 1f, 0.15);
        t.TweenProperty(body, "position:y", 0f, 0.55).SetTrans(Tween.TransitionType.Bounce).SetEase(Tween.EaseType.Out);
    }

    /// <summary>
    /// The steps run one after another: tilt to 0.15 rad, swing to -0.15, and return to 0, for 0.24
    /// s in total.
    /// </summary>
    public void Wiggle()
    {
        var t = CreateTween();
        t.TweenProperty(this, "rotation", 0.15f, 0.06);
        t.TweenProperty(this, "rotation", -0.15f, 0.12);
        t.TweenProperty(this, "rotation", 0f, 0.06);
    }
}
