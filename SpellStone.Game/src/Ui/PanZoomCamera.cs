using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace SpellStone.Game.Ui;

/// <summary>Stage camera: slide + pinch-zoom (bounded), mouse-wheel zoom, tap-vs-drag + velocity, and the match-intro
/// "wow shot" sweeps / zoom-on-player.</summary>
public partial class PanZoomCamera : Camera2D
{
    public Rect2 Bounds { get; set; }
    /// <summary>World area the camera should act on when it's smaller than the stage (e.g. the centre hand).
    /// Zero width = no subject.</summary>
    public Rect2 Focus { get; set; } = new(0, 0, 0, 0);
    public float MaxZoomFactor { get; set; } = 2.0f;
    public bool AllowZoom { get; set; } = true;
    public float MinZoom { get; private set; } = 1f;
    public float DefaultZoom { get; private set; } = 1f;

    public event Action<Vector2, Vector2>? Tapped;       // world, screen
    public event Action<Vector2, Vector2>? PressStarted; // world, screen — fires even for drags
    public event Action<Vector2>? DragStarted;            // world press origin — pointer went past the threshold

    private Vector2 pressScreen;
    private bool dragging;
    private double pressTime;
    private readonly Dictionary<int, Vector2> touches = new();
    private float pinchStartDist, pinchStartZoom;
    private Vector2 velocity;
    private float shake;
    private const float DragThreshold = 14f; // px

    private readonly RandomNumberGenerator rng = new();

    public bool IsDragging => dragging || touches.Count > 1;
    public float ZoomLevel => Zoom.X;

    public override void _Ready()
    {
        GetViewport().SizeChanged += Fit;
        Fit();
    }

    public void Fit()
    {
        var view = GetViewportRect().Size;
        if (view.X <= 0 || Bounds.Size.X <= 0) return;
        var subject = Focus.Size.X > 0 ? Focus : Bounds;
        // Zoom that shows the whole subject; e.g. a 1920x1080 view on a 2400x1200 subject gives
        // min(0.8, 0.9) = 0.8.
        float zFit = MathF.Min(view.X / subject.Size.X, view.Y / subject.Size.Y); // see the whole subject
        // Zoom at which the view exactly covers Bounds on its tighter axis, so no area outside the
        // stage is visible.
        float zFill = MathF.Max(view.X / Bounds.Size.X, view.Y / Bounds.Size.Y);   // never see the void
        // The larger of the two wins, so covering the stage takes priority over showing the whole
        // subject.
        DefaultZoom = MathF.Max(zFit, zFill);
        MinZoom = DefaultZoom;       // landscape room fills edge-to-edge; portrait shows what fits
        // MinZoom must be set before this call, because SetZoom clamps against it.
        SetZoom(DefaultZoom);
        Position = subject.GetCenter();
        Clamp();
        // The built-in limits are truncated to whole pixels, while Clamped works on the exact
        // float rect.
        LimitLeft = (int)Bounds.Position.X; LimitTop = (int)Bounds.Position.Y;
        LimitRight = (int)Bounds.End.X; LimitBottom = (int)Bounds.End.Y;
    }

    public void SetZoom(float z)
    {
        // The zoom range is [MinZoom, MinZoom * MaxZoomFactor]; with MinZoom 0.9 and factor 2 that
        // is 0.9 to 1.8.
        z = Math.Clamp(z, MinZoom, MinZoom * MaxZoomFactor);
        Zoom = new Vector2(z, z);
    }

    public Vector2 ScreenToWorld(Vector2 screen) => GetCanvasTransform().AffineInverse() * screen;
    public Vector2 WorldToScreen(Vector2 world) => GetCanvasTransform() * world;

    private void Clamp() => Position = Clamped(Position, Zoom.X);

    private Vector2 Clamped(Vector2 world, float zoom)
    {
        // Half the visible world size; at a 1920x1080 view and zoom 2 this is 480x270.
        var half = GetViewportRect().Size / zoom / 2f;
        // Stage room (landscape): the view is never wider than Bounds, so one rule covers every zoom and no
        // edge-case snap can pan past Bounds (sim-room motes out of frame).
        var lo = Bounds.Position + half;
        var hi = Bounds.End - half;
        // When the view is wider than Bounds there is no valid range, so the axis is centred
        // instead of clamped against an inverted range.
        float x = lo.X > hi.X ? Bounds.GetCenter().X : Math.Clamp(world.X, lo.X, hi.X);
        float y = lo.Y > hi.Y ? Bounds.GetCenter().Y : Math.Clamp(world.Y, lo.Y, hi.Y);
        return new Vector2(x, y);
    }

    public void JumpTo(Vector2 world) => Position = Clamped(world, Zoom.X);

    /// <summary>Wow shot: hold at <paramref name="from"/>, push in, dolly over to <paramref name="to"/>, settle.</summary>
    public void Sweep(Vector2 from, Vector2 to, float zoomIn = 1.35f, float seconds = 2.6f, float delay = 0.4f)
    {
        // The opening push-in is capped at the same maximum zoom that SetZoom allows.
        float start = MathF.Min(DefaultZoom * zoomIn, MinZoom * MaxZoomFactor);
        Vector2 p0 = Clamped(from, start);
        // The endpoints are clamped at the zoom they will be viewed at, and every frame is clamped
        // again at the interpolated zoom.
        Vector2 p1 = Clamped(to, DefaultZoom);
        void Drive(float t)
        {
            float z = Mathf.Lerp(start, DefaultZoom, t);
            Zoom = new Vector2(z, z);
            Position = Clamped(p0.Lerp(p1, t), z);
        }
        Drive(0f); // absolute — the scene may not have rendered a frame yet, so set the opening shot right away
        var tw = CreateTween();
        tw.TweenInterval(delay);
        tw.TweenMethod(Callable.From<float>(Drive), 0f, 1f, seconds).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
    }

    /// <summary>Attention move: pan + zoom to a single world point. Caller restores the fit afterwards.</summary>
    public Tween ZoomTo(Vector2 world, float zoom, float seconds)
    {
        // Only the target zoom is clamped here; the world point is clamped per frame inside the
        // tween.
        zoom = Math.Clamp(zoom, MinZoom, MinZoom * MaxZoomFactor);
        float z0 = Zoom.X;
        Vector2 p0 = Position;
        var tw = CreateTween();
        tw.TweenMethod(Callable.From<float>(t =>
        {
            float z = Mathf.Lerp(z0, zoom, t);
            Zoom = new Vector2(z, z);
            Position = Clamped(p0.Lerp(world, t), z);
        }), 0f, 1f, seconds).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
        return tw;
    }

    /// <summary>Ease the camera to centre on a world point (clamped to bounds), keeping the current zoom.</summary>
    public void PanTo(Vector2 world, float seconds = 0.8f)
    {
        var view = GetViewportRect().Size / Zoom;
        // When the subject fits on screen, "centre on X" frames the whole subject — the caller no longer
        // has to know the focus rect and compute its centre themselves.
        if (Focus.Size.X > 0 && Focus.Size.X <= view.X + 1f && Focus.Size.Y <= view.Y + 1f) world = Focus.GetCenter();
        var half = view / 2f;
        var p = new Vector2(
            Bounds.Size.X <= view.X ? Bounds.GetCenter().X : Math.Clamp(world.X, Bounds.Position.X + half.X, Bounds.End.X - half.X),
            Bounds.Size.Y <= view.Y ? Bounds.GetCenter().Y : Math.Clamp(world.Y, Bounds.Position.Y + half.Y, Bounds.End.Y - half.Y));
        CreateTween().TweenProperty(this, "position", p, seconds).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
    }

    public void Shake(float amount) { if (App.I.Settings.ReducedMotion) return; shake = MathF.Max(shake, amount); }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        // Momentum runs only once every finger is up; a velocity of 1 px/s or less counts as
        // stopped.
        if (!dragging && touches.Count == 0 && velocity.LengthSquared() > 1f)
        {
            // Velocity is in screen pixels, so dividing by zoom turns it into world units and the
            // coast speed looks the same at any zoom.
            Position -= velocity * dt / Zoom.X;
            // The decay is frame-rate independent: 2% of the velocity remains after one second,
            // for example 1000 px/s drops to 20 px/s.
            velocity *= MathF.Pow(0.02f, dt); // friction
            Clamp();
        }
        if (shake > 0.01f)
        {
            Offset = new Vector2(rng.RandfRange(-1f, 1f), rng.RandfRange(-1f, 1f)) * shake * 18f;
            // Shake fades at 2.5 per second, so a shake of 1 lasts about 0.4 s, with an offset of
            // up to 18 px.
            shake = MathF.Max(0f, shake - dt * 2.5f);
        }
        else Offset = Vector2.Zero;
    }

    /// <summary>Returns true if the event ended up being a drag (so board interaction should be cancelled).</summary>
    public bool HandleInput(InputEvent ev)
    {
        switch (ev)
        {
            case InputEventScreenTouch st when st.Pressed:
                touches[st.Index] = st.Position;
                // The first finger starts a press; any leftover momentum is killed so the view
                // does not keep sliding under the press.
                if (touches.Count == 1) { pressScreen = st.Position; pressTime = Time.GetTicksMsec() / 1000.0; dragging = false; velocity = Vector2.Zero; PressStarted?.Invoke(ScreenToWorld(st.Position), st.Position); }
                else if (touches.Count == 2 && AllowZoom)
                {
                    var pts = touches.Values.ToArray();
                    pinchStartDist = pts[0].DistanceTo(pts[1]);
                    pinchStartZoom = Zoom.X;
                    // A pinch counts as a drag, which stops the release from firing Tapped.
                    dragging = true;
                }
                return false;
            case InputEventScreenTouch su:
                // This must be read before the touch is removed, since the count changes
                // afterwards.
                bool wasSingle = touches.Count == 1 && !dragging;
                touches.Remove(su.Index);
                // A tap is a single touch that never passed the threshold and was released within
                // 0.6 s.
                if (wasSingle && Time.GetTicksMsec() / 1000.0 - pressTime < 0.6) Tapped?.Invoke(ScreenToWorld(su.Position), su.Position);
                if (touches.Count == 0) dragging = false;
                return wasSingle == false;
            case InputEventScreenDrag sd:
                touches[sd.Index] = sd.Position;
                if (touches.Count >= 2 && AllowZoom)
                {
                    var pts = touches.Values.ToArray();
                    float d = pts[0].DistanceTo(pts[1]);
                    // Two fingers that start on the same point give a zero distance; that case is
                    // skipped so the code never divides by zero.
                    if (pinchStartDist > 0)
                    {
                        // The world point under the midpoint is sampled before and after the zoom,
                        // and the position shifts by the difference so that point stays under the
                        // fingers.
                        var a = ScreenToWorld((pts[0] + pts[1]) / 2);
                        SetZoom(pinchStartZoom * d / pinchStartDist);
                        var b = ScreenToWorld((pts[0] + pts[1]) / 2);
                        Position += a - b;
                        Clamp();
                    }
                    return true;
                }
                if (!dragging && sd.Position.DistanceTo(pressScreen) > DragThreshold) { dragging = true; DragStarted?.Invoke(ScreenToWorld(pressScreen)); }
                if (dragging)
                {
                    Position -= sd.Relative / Zoom.X;
                    // The last drag velocity seeds the momentum used in _Process.
                    velocity = sd.Velocity;
                    Clamp();
                    return true;
                }
                return false;
            case InputEventMouseButton mb when mb.Pressed && AllowZoom && (mb.ButtonIndex == MouseButton.WheelUp || mb.ButtonIndex == MouseButton.WheelDown):
                var before = ScreenToWorld(mb.Position);
                // The wheel uses the same anchor-under-cursor trick as the pinch; one notch
                // changes zoom by a factor of 1.1.
                SetZoom(Zoom.X * (mb.ButtonIndex == MouseButton.WheelUp ? 1.1f : 1f / 1.1f));
                var after = ScreenToWorld(mb.Position);
                Position += before - after;
                Clamp();
                return true;
            case InputEventMagnifyGesture mg when AllowZoom:
                SetZoom(Zoom.X * mg.Factor);
                Clamp();
                return true;
            case InputEventPanGesture pg:
                Position += pg.Delta * 8f / Zoom.X;
                Clamp();
                return true;
        }
        return false;
    }
}
