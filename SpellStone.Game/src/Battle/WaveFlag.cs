/*
 * Builds a round tappable badge for one path's wave, with a cooldown ring on it, a text hint above
 * it and a row of enemy portraits below it. Init must run first because it creates every child
 * that the other members use. SetCountdown is meant to be called repeatedly: it updates the ring
 * and the hint each time, but rebuilds the portraits only when the enemy list changes. A
 * left-click release raises Pressed, and Covers lets callers hit-test the badge together with its
 * overhanging hint and preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SpellStone.Game.Ui;

namespace SpellStone.Game.Battle;

/// A sendable wave sitting on a path end. Tap it to send the wave early;
/// the hint shows the early bonus and the upcoming wave's roster previews below it.
public partial class WaveFlag : Control
{
    public event Action? Pressed;
    public int PathIndex { get; private set; }
    private CooldownRing ring = null!;
    private HBoxContainer preview = null!;
    /// <summary>
    /// Holds the last enemy list joined with commas, which lets SetCountdown skip rebuilding
    /// identical portraits.
    /// </summary>
    private string previewKey = "";
    private Control previewPanel = null!;
    private Label hint = null!;

    public void Init(int pathIndex)
    {
        PathIndex = pathIndex;
        var diameter = UiKit.Touch(96f);
        Size = CustomMinimumSize = new Vector2(diameter, diameter);
        // Stop makes the badge take clicks itself, while the background panel ignores input and
        // the hint and preview pass it on.
        MouseFilter = MouseFilterEnum.Stop;
        var back = new Panel { MouseFilter = MouseFilterEnum.Ignore, Size = Size };
        // A corner radius of half the diameter turns the square panel into a circle.
        back.AddThemeStyleboxOverride("panel",
            UiKit.Flat(new Color(0.12f, 0.08f, 0.06f, 0.9f), UiKit.Gold, 5, (int)(diameter / 2), 0,
                       new Color(0, 0, 0, 0.4f), 8));
        AddChild(back);
        var wave = UiKit.Icon("wave", diameter * 0.66f);
        // The 0.17 left offset plus the 0.66 width leaves 0.17 on the right, so the icon is
        // centered horizontally.
        wave.Position = new Vector2(diameter * 0.17f, diameter * 0.14f);
        AddChild(wave);
        ring = new CooldownRing { Size = Size };
        AddChild(ring);

        previewPanel = UiKit.Panel(PanelStyle.Dark);
        previewPanel.MouseFilter = MouseFilterEnum.Pass;
        if (previewPanel.GetThemeStylebox("panel") is StyleBoxFlat ps)
        {
            ps.ContentMarginLeft = ps.ContentMarginRight = 8;
            ps.ContentMarginTop = ps.ContentMarginBottom = 4;
        }
        preview = UiKit.HBox(4);
        previewPanel.AddChild(preview);
        // The preview hangs 6px below the circle, outside the control's own rect.
        previewPanel.Position = new Vector2(-10, diameter + 6);
        AddChild(previewPanel);

        hint = UiKit.HudLabel("Tap to start!", 22, UiKit.Gold);
        hint.MouseFilter = MouseFilterEnum.Pass;
        hint.Position = new Vector2(-30, -30);
        AddChild(hint);

        UiKit.Pulse(this, 0.08f, 1.0f);
    }

    /// <summary>
    /// This check includes the hint and the visible preview, which extend beyond the control's
    /// rect.
    /// </summary>
    public bool Covers(Vector2 screen) => GetGlobalRect().HasPoint(screen)
                                          || hint.GetGlobalRect().HasPoint(screen)
                                          || previewPanel.Visible && previewPanel.GetGlobalRect().HasPoint(screen);

    public void SetCountdown(float remaining, float total, IEnumerable<string> enemies)
    {
        // The ring receives elapsed time, which is total minus remaining, and shows 0 when no time
        // remains.
        ring.Set(remaining > 0 ? total - remaining : 0, total);
        // A negative remaining time means the wave is waiting for a tap. Otherwise the bonus is
        // remaining·2 rounded up, so 7.3 s shows "+15".
        hint.Text = remaining < 0 ? "Tap to start!" : $"Early: +{MathF.Ceiling(remaining * 2)}";
        var key = string.Join(",", enemies);
        if (key == previewKey) return;
        previewKey = key;
        // QueueFree removes the old portraits at the end of the frame, while the new ones are
        // added right away.
        foreach (var c in preview.GetChildren()) c.QueueFree();
        // An empty roster joins to an empty key, and RemoveEmptyEntries turns that into no
        // portraits.
        foreach (var tid in key.Split(',', StringSplitOptions.RemoveEmptyEntries))
            preview.AddChild(UiKit.Portrait(tid, 34));
    }

    public override void _GuiInput(InputEvent ev)
    {
        if (ev is InputEventMouseButton { ButtonIndex: MouseButton.Left } b)
        {
            // Both the press and the release of the left button are consumed, but Pressed fires
            // only on release.
            AcceptEvent();
            if (!b.Pressed) Pressed?.Invoke();
        }
    }
}
