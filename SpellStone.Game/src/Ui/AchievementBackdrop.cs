/*
 * Paints a decorative layer behind the achievement card: 24 faint wedge rays fanning from a point
 * above centre, two thin inset borders, and up to 32 small dots at fixed computed positions.
 */
using System;
using Godot;
using SpellStone.Sim;
using SpellStone.Sim.Data;
using SpellStone.Meta;

namespace SpellStone.Game.Ui;

/// <summary>Radial rays, a double border and scattered sparkles in the accent colour.</summary>
public partial class AchievementBackdrop : Control
{
    public Color Accent { get; set; }

    public AchievementBackdrop() { MouseFilter = MouseFilterEnum.Ignore; }

    public override void _Ready()
    {
        // Redraws on every resize, because each shape below is placed from Size.
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        var center = new Vector2(Size.X / 2f, Size.Y * 0.35f);
        // Each of the 24 rays starts at i·2π/24 and spans only 0.055 rad of its slice, so gaps
        // show between wedges.
        for (int i = 0; i < 24; i++)
        {
            float start = i * Mathf.Tau / 24f;
            DrawColoredPolygon(new Vector2[] {
                center,
                center + Vector2.FromAngle(start) * 1700f,
                center + Vector2.FromAngle(start + 0.055f) * 1700f
            }, new Color(Accent, 0.025f));
        }
        foreach (float inset in new[] { 17f, 23f })
            DrawRect(new Rect2(new Vector2(inset, inset), Size - Vector2.One * inset * 2f), new Color(Accent, 0.2f), false, 1f, true);
        for (int i = 0; i < 32; i++)
        {
            // Positions come from modular arithmetic rather than randomness, so dots stay put
            // across redraws; for i = 1 on a 1280 px width, X = 234 % 1280 = 234. Math.Max avoids
            // modulo by zero before the control has a size.
            var point = new Vector2((i * 173 + 61) % Math.Max(1, (int)Size.X),
                                    (i * 113 + 37) % Math.Max(1, (int)Size.Y));
            // Skips any dot within 440 px horizontally of the ray centre, keeping the middle
            // column clear.
            if (Mathf.Abs(point.X - center.X) < 440f) continue;
            DrawCircle(point, i % 3 == 0 ? 2f : 1f, new Color(Accent, 0.35f));
        }
    }
}
