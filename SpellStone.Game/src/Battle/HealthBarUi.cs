/*
 * Draws a rounded pill-shaped bar whose filled width follows a 0–1 fraction, with an optional gold
 * segment at the right end of the fill. Set and SetBonus clamp their input and request a redraw,
 * and _Draw rebuilds the whole bar from the current values each time. All instances share a cache
 * of rounded style boxes keyed by color and corner radius.
 */
using System;
using System.Collections.Generic;
using Godot;
using SpellStone.Game.Ui;

namespace SpellStone.Game.Battle;

/// Minion health bar: thick dark frame, 3D candy fill (flat face + lit top +
/// darker underside so it reads as physical jelly, not a color wash), and an
/// optional gold power segment at the fill edge.
public partial class HealthBarUi : Control
{
    public Color? Fill { get; set; }
    private float fraction = 1;
    private float bonus;
    /// <summary>
    /// Changes smaller than 0.002 are ignored, so small jitter does not trigger a redraw.
    /// </summary>
    public void Set(float f) { f = Math.Clamp(f, 0, 1); if (MathF.Abs(f - fraction) < 0.002f) return; fraction = f; QueueRedraw(); }

    public void SetBonus(float b) { bonus = Math.Clamp(b, 0, 1); QueueRedraw(); }

    /// <summary>
    /// This cache is static and is never cleared, so each distinct color and radius pair costs one
    /// box for the life of the process.
    /// </summary>
    private static readonly Dictionary<(Color, int), StyleBoxFlat> boxes = new();
    private static StyleBoxFlat Box(Color c, int r)
    {
        if (boxes.TryGetValue((c, r), out var b)) return b;
        b = new StyleBoxFlat { BgColor = c, AntiAliasing = true };
        b.SetCornerRadiusAll(r);
        return boxes[(c, r)] = b;
    }

    public override void _Draw()
    {
        var full = new Rect2(Vector2.Zero, Size);
        // Half the height rounded up makes the ends fully round.
        int rad = (int)MathF.Ceiling(Size.Y / 2);
        void Segment(float x0, float x1, Color h)
        {
            // Pieces narrower than one pixel are skipped.
            if (x1 - x0 < 1) return;
            var r = new Rect2(x0, 0, x1 - x0, Size.Y);
            DrawStyleBox(Box(h, rad), r);
            // The lit top strip is inset by 0.45 radius on each side so it stays inside the
            // rounded ends.
            DrawStyleBox(Box(h.Lightened(0.35f), (int)(rad * 0.6f)),
                new Rect2(x0 + rad * 0.45f, Size.Y * 0.14f, MathF.Max(0, x1 - x0 - rad * 0.9f), Size.Y * 0.3f));
            DrawRect(new Rect2(x0 + rad * 0.4f, Size.Y * 0.72f, MathF.Max(0, x1 - x0 - rad * 0.8f), Size.Y * 0.14f),
                h.Darkened(0.22f));
        }
        // The ink outline is drawn 3px larger on every side, so it shows as a frame around the
        // track.
        DrawStyleBox(Box(UiKit.Ink, rad + 3), full.Grow(3));
        DrawStyleBox(Box(new Color("4a2f22"), rad), full);
        DrawRect(new Rect2(full.Position + new Vector2(rad * 0.5f, 1), new Vector2(Size.X - rad, Size.Y * 0.3f)),
            new Color(0, 0, 0, 0.25f));
        // Below 2px of fill only the empty track is drawn.
        float w = Size.X * fraction;
        if (w < 2) return;
        // Fill overrides the default, which is green above 35% and red at or below it.
        var col = Fill ?? (fraction > 0.35f ? new Color("7ad06a") : new Color("e8434a"));
        float bw = MathF.Min(bonus * Size.X, w);
        // Gold spans the whole fill first, and the base color is then drawn over its left part.
        // For example, a width of 100, a fraction of 0.6 and a bonus of 0.2 give gold from 0 to 60
        // with the base color from 0 to 40, leaving gold visible from 40 to 60.
        if (bw > 1) Segment(0, w, UiKit.Gold);
        Segment(0, w - (bw > 1 ? bw : 0), col);
    }
}
