/*
 * Shows a spell's cooldown as a translucent dark pie slice drawn over the control, with a centred
 * whole-second label; each Set call with remaining and total time updates both.
 */
using System;
using Godot;

namespace SpellStone.Game.Ui;

/// <summary>Spell button pie-slice countdown (drawn, not a texture, so any icon).</summary>
public partial class CooldownRing : Control
{
	private float fraction; // 0 ready, 1 full cd
	private Label label;

	public override void _Ready()
	{
		MouseFilter = Control.MouseFilterEnum.Ignore;
		label = UiKit.HudLabel("", 26);
		label.HorizontalAlignment = HorizontalAlignment.Center;
		label.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		AddChild(label);
	}

	public void Set(float remaining, float total)
	{
		float f = total > 0 ? Math.Clamp(remaining / total, 0, 1) : 0;
		// Tiny changes skip the redraw, but reaching zero always redraws so the last slice is
		// cleared.
		if (Mathf.Abs(f - fraction) > 0.002f || (f == 0 && fraction > 0))
		{
			fraction = f;
			QueueRedraw();
		}
		// Rounds up: 2.3 seconds left shows "3".
		string text = remaining > 0.05f ? $"{Mathf.Ceil(remaining):0}" : "";
		if (label.Text != text) label.Text = text;
	}

	public override void _Draw()
	{
		if (fraction <= 0) return;
		var c = Size / 2;
		float r = Mathf.Min(Size.X, Size.Y) / 2 - 4;
		var pts = new List<Vector2> { c };
		const int N = 40;
		// Starts at twelve o'clock; with y pointing down, the sweep runs clockwise.
		float a0 = -Mathf.Pi / 2, sweep = Mathf.Tau * fraction;
		for (int i = 0; i <= N; i++)
		{
			float t = a0 + sweep * i / N;
			pts.Add(c + new Vector2(Mathf.Cos(t), Mathf.Sin(t)) * r);
		}
		DrawColoredPolygon(pts.ToArray(), new Color(0, 0, 0, 0.6f));
	}
}
