/*
 * Shows one banner near the top of the screen on a high canvas layer, replacing any banner still
 * showing. The static current field tracks the live banner. The timed callback clears current only
 * if it still points at its own banner, so an older banner that expires late cannot clear a newer
 * one.
 */
using Godot;
using Godot.Collections;

namespace SpellStone.Game.Ui;

/// Brief auto-dismissing banner shown over everything else.
public partial class Notice : CanvasLayer
{
	private static Notice current;

	public static void Show(string text, float seconds = 6)
	{
		current?.QueueFree();
		Notice n = new() { Layer = 110, ProcessMode = ProcessModeEnum.Always };
		current = n;
		MarginContainer margin = new() { MouseFilter = Control.MouseFilterEnum.Ignore, Theme = UiKit.Theme };
		margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopWide);
		margin.AddThemeConstantOverride("margin_top", 24);
		CenterContainer center = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
		margin.AddChild(center);
		PanelContainer panel = UiKit.Panel(PanelStyle.Dark);
		panel.MouseFilter = Control.MouseFilterEnum.Ignore;
		Label label = UiKit.Label(text, 24, UiKit.Cream, UiKit.HeavyFont,
			align: HorizontalAlignment.Center);
		label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		label.CustomMinimumSize = new Vector2(640, 0);
		panel.AddChild(label);
		center.AddChild(panel);
		n.AddChild(margin);
		App.I.AddChild(n);

		margin.Modulate = new Color(1, 1, 1, 0);
		Tween t = margin.CreateTween();
		t.SetPauseMode(Tween.TweenPauseMode.Process);
		t.TweenProperty(margin, "modulate:a", 1f, 0.2);
		// Total lifetime is about seconds plus 0.6; the default of 6 gives 0.2 fade-in, 6 visible
		// and 0.4 fade-out.
		t.TweenInterval(seconds);
		t.TweenProperty(margin, "modulate:a", 0f, 0.4);
		t.TweenCallback(Callable.From(() =>
		{
			if (current == n) current = null;
			n.QueueFree();
		}));
	}
}
