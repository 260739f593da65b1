/*
 * A square "+" button that paints its own look: the constructor empties the theme styleboxes, and
 * _Draw picks a prebuilt face by state and draws a pixel-snapped cross on it.
 */
using Godot;

namespace SpellStone.Game.Ui;

public partial class TrainingAddButton : Button
{
    readonly StyleBoxFlat normal = Face(new("e6b052")), hover = Face(new("f5c96d")), pressed = Face(new("cc923b"), true), disabled = Face(new("a99a80"), false, true), focus = UiKit.Flat(Colors.Transparent, new("b17a28"), 2, 14);
    /// <summary>
    /// Empty overrides hide the stock Button background, so only what _Draw paints shows.
    /// </summary>
    public TrainingAddButton() { CustomMinimumSize = Vector2.One * UiKit.Touch(64); SizeFlagsVertical = SizeFlags.ShrinkCenter; FocusMode = FocusModeEnum.All; foreach (var n in new[] { "normal", "hover", "pressed", "disabled", "focus" }) AddThemeStyleboxOverride(n, new StyleBoxEmpty()); }
    /// <summary>
    /// The cursor shape is set once from Disabled as it is at ready time.
    /// </summary>
    public override void _Ready() { MouseDefaultCursorShape = Disabled ? CursorShape.Arrow : CursorShape.PointingHand; Resized += QueueRedraw; MouseEntered += QueueRedraw; MouseExited += QueueRedraw; FocusEntered += QueueRedraw; FocusExited += QueueRedraw; ButtonDown += () => { App.I.Audio.Play("click", pitchVariance: 0.06f); QueueRedraw(); }; ButtonUp += QueueRedraw; }
    /// <summary>
    /// A pressed face passes 1 instead of 4, and a muted face gets a lighter border and a lower
    /// shadow alpha.
    /// </summary>
    static StyleBoxFlat Face(Color fill, bool down = false, bool muted = false) => UiKit.Flat(fill, new(muted ? "766b59" : "68431f"), 3, 11, down ? 1 : 4, new(0.15f, 0.1f, 0.04f, muted ? .12f : .22f), 3, new(0, 2));
    /// <summary>
    /// Precedence is disabled, then pressed, hovered, normal; the focus ring is drawn first and 4
    /// units larger so the face covers its middle.
    /// </summary>
    public override void _Draw() { var r = new Rect2((Size - Vector2.One * 48) / 2f, Vector2.One * 48); bool d = !Disabled && IsPressed(); var sb = Disabled ? disabled : d ? pressed : IsHovered() ? hover : normal; if (HasFocus() && !Disabled) DrawStyleBox(focus, r.Grow(4)); DrawStyleBox(sb, r); float lift = d ? 1.5f : -1f; var center = r.GetCenter() + new Vector2(0, lift); if (!Disabled && !d) DrawLine(r.Position + new Vector2(11, 5), r.Position + new Vector2(37, 5), new("ffe4a3"), 2, true); Plus(center, new(Disabled ? "746956" : "51351d")); }
    /// <summary>
    /// The cross is built in canvas pixels: with scale 2 the half-length is 24 px and the
    /// half-width 6 px, and the rounded center keeps its edges on whole pixels.
    /// </summary>
    void Plus(Vector2 center, Color color) { var toCanvas = Transform2D.Identity.Scaled(Vector2.One * App.I.PixelsPerUnit) * GetGlobalTransformWithCanvas(); var inv = toCanvas.AffineInverse(); var c = (toCanvas * center).Round(); var scale = new Vector2(toCanvas.X.Length(), toCanvas.Y.Length()); var a = new Vector2(Mathf.Round(12 * scale.X), Mathf.Round(12 * scale.Y)); var b = new Vector2(Mathf.Max(1, Mathf.Round(3 * scale.X)), Mathf.Max(1, Mathf.Round(3 * scale.Y))); var points = new[] { new Vector2(-b.X, -a.Y), new(b.X, -a.Y), new(b.X, -b.Y), new(a.X, -b.Y), new(a.X, b.Y), new(b.X, b.Y), new(b.X, a.Y), new(-b.X, a.Y), new(-b.X, b.Y), new(-a.X, b.Y), new(-a.X, -b.Y), new(-b.X, -b.Y) }; for (int i = 0; i < points.Length; i++) points[i] = inv * (c + points[i]); DrawColoredPolygon(points, color); }
}
