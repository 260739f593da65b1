using System;
using Godot;
using SpellStone.Sim.Data;
using SpellStone.Game;

namespace SpellStone.Game.Ui;

/// <summary>The resistance table for an enemy: one column per damage type with
/// the damage icon on top, a deflection bar centred on the neutral point and,
/// optionally, a percentage label. Flying enemies get an extra glyph on two of
/// the columns.</summary>
public static class Encyclopedia
{
    public static HBoxContainer ResistanceRow(EnemyDef e, float iconSize, bool labels = false)
    {
        // Spacing is 30% of the icon size, e.g. 12 px for 40 px icons.
        var row = UiKit.HBox((int)(iconSize * 0.30f), BoxContainer.AlignmentMode.Begin);
        foreach (var t in DamageTypes.All)
        {
            if (t == DamageType.Pure) continue;   // not a resistance dimension — no column
            // Positive values reduce damage, shown as red "-r%"; negative values are a weakness,
            // shown as green "+%".
            float r = DefExtensions.Get(e.Resist, t);
            var col = UiKit.VBox(2, BoxContainer.AlignmentMode.Center);
            var icon = UiKit.Icon("dmg_" + t.ToString().ToLowerInvariant(), iconSize);
            // Values under 1% in either direction count as neutral, which dims the icon, draws the
            // label as a dash and leaves the bar empty.
            if (Mathf.Abs(r) < 0.01f) icon.Modulate = new Color(1, 1, 1, 0.55f);  // dimmed = neutral
            col.AddChild(icon);
            // The bar: deflection to either side of the neutral axis.
            var bar = new ResistBar { Value = r, CustomMinimumSize = new Vector2(iconSize, 10) };
            col.AddChild(bar);
            if (labels)
                col.AddChild(UiKit.Label(Mathf.Abs(r) < 0.01f ? "—" : (r > 0 ? $"-{r * 100:0}%" : $"+{-r * 100:0}%"),
                    18, Mathf.Abs(r) < 0.01f ? UiKit.Dim : (r > 0 ? UiKit.Red : new Color("3f8a3a")),
                    UiKit.HeavyFont, align: HorizontalAlignment.Center));
            // The glyph is a child of the icon, so it is drawn over the icon, inset by 10%.
            if (e.Flying && t is DamageType.Melee or DamageType.Blast)
            {
                var wings = UiKit.Icon("off", iconSize * 0.8f);
                wings.Position = new Vector2(iconSize * 0.1f, iconSize * 0.1f);
                icon.AddChild(wings);
            }
            row.AddChild(col);
        }
        return row;
    }
}

/// <summary>A horizontal deflection bar centred on zero: red extends to the
/// right for positive values, green to the left for negative ones, with a line
/// at the neutral point.</summary>
public partial class ResistBar : Control
{
    public float Value { get; set; }

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        DrawRect(rect, new Color(0, 0, 0, 0.25f));
        float mid = Size.X / 2f;
        // Magnitudes are clamped to 1, so a resistance of 100% or more fills the half-bar
        // completely. For example, 0.5 on a 40 px bar fills 10 px.
        float dev = mid * Math.Clamp(Mathf.Abs(Value), 0f, 1f);
        if (Value > 0)
            DrawRect(new Rect2(mid, 0, dev, Size.Y), new Color("d84a3a"));
        else if (Value < 0)
            DrawRect(new Rect2(mid - dev, 0, dev, Size.Y), new Color("5aaa4a"));
        DrawLine(new Vector2(mid, 0), new Vector2(mid, Size.Y), new Color(0, 0, 0, 0.6f), 2f);
    }
}
