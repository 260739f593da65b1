using System;
using System.Linq;
using Godot;
using SpellStone.Game.Ui;
using SpellStone.Sim;

namespace SpellStone.Game.Rooms;

// Skill evolution path with a golden relic rope: the planted lines glow like molten gold,
// the line being learned brightens and shimmers, and the rest of the rope waits as faint
// etched grooves. The glow quantises to the display's physical pixel grid (read from the
// canvas transform at runtime), so at fractional window scales the gold still lands on
// whole device pixels and reads as clean, solid pixel art.
public partial class SkillPath : HBoxContainer
{
	private float time;
	public int Learned { get; set; }
	public bool Locked { get; set; }

	public override void _Ready()
	{
		AddThemeConstantOverride("separation", 0);
		// Button centres come from child positions, so the rope is redrawn after each re-layout.
		SortChildren += QueueRedraw;
	}

	public override void _Process(double delta)
	{
		time += (float)delta;
		// Redraws every frame only while a link is animating. Once locked or fully learned, only
		// layout changes trigger a redraw.
		if (!Locked && Learned < Rules.UpgradeRanks) QueueRedraw();
	}

	// Device pixels per canvas unit, read from the viewport's final transform.
	private float PixelScale => (GetViewport().GetFinalTransform() * GetGlobalTransformWithCanvas()).Scale.Y;

	/// <summary>
	/// Rounds to the nearest device pixel and converts back to canvas units. At a scale of 1.5,
	/// 10.2 becomes round(15.3)=15, giving 10.0.
	/// </summary>
	private float Snap(float v) => MathF.Round(v * PixelScale) / PixelScale;

	private void Band(float x0, float x1, float y0, float y1, Color color) =>
		DrawRect(new Rect2(x0, Snap(y0), x1 - x0, MathF.Max(1f / PixelScale, Snap(y1) - Snap(y0))), color);

	// A thin gold line of fixed device-pixel weight, dark-rimmed so it reads against the rune.
	private void GoldBar(Vector2 a, Vector2 b)
	{
		var dark = new Color("2b1d14");
		float px = 1f / PixelScale;
		Band(a.X, b.X, a.Y - 6, a.Y + 6, dark);
		Band(a.X, b.X, a.Y - 4 - px, a.Y + 4, UiKit.GoldDark);
		Band(a.X, b.X, a.Y - 4 - px, a.Y + 1, UiKit.Gold);
		Band(a.X, b.X, a.Y - 4 - px, a.Y - 4, new Color(1f, 0.97f, 0.80f));
	}

	public override void _Draw()
	{
		var centers = GetChildren(false).OfType<Button>().Select(b => b.Position + b.Size / 2f).ToList();
		if (centers.Count < 2) return;

		for (int i = 1; i < centers.Count; i++)
		{
			Vector2 a = centers[i - 1], b = centers[i];

			// Planted lines: molten gold bars.
			if (!Locked && i < Learned)
			{
				GoldBar(a, b);
				continue;
			}

			// The line being learned: a warm bloom under the gold bar, with a shimmer
			// racing along the rope.
			if (!Locked && i == Learned)
			{
				DrawLine(a, b, new Color(1f, 0.82f, 0.40f, 0.22f), 18f, true);  // warm bloom
				GoldBar(a, b);

				float s = PixelScale;
				// Matches the span of GoldBar's gold bands, from a.Y-4-px to a.Y+4, so the stripes
				// cover the bar and no more.
				float y = Snap(a.Y - 4 - 1f / s), h = Snap(a.Y + 4) - Snap(a.Y - 4 - 1f / s);
				// The start offset cycles through 0..18 at 24 units per second, so the stripes
				// move right. With time=1, 24%18 gives an offset of 6.
				for (float x = a.X + time * 24f % 18f; x < b.X; x += 18f)
				{
					float x1 = MathF.Round(x * s) / s;
					DrawRect(new Rect2(x1, y, 1f / s, h), new Color("5a3510"));
					DrawRect(new Rect2(x1 + 1f / s, y, 1f / s, h), new Color("8a5a1c"));
					DrawRect(new Rect2(x1 + 2f / s, y, 1f / s, h), new Color(1f, 0.93f, 0.66f));
				}
				continue;
			}

			// Unplanted: a faint etched groove, still part of the rope.
			{
				float y = MathF.Round(a.Y);
				DrawRect(new Rect2(a.X, y - 2, b.X - a.X, 3), new Color(0.36f, 0.26f, 0.17f, 0.55f));
				DrawRect(new Rect2(a.X, y + 1, b.X - a.X, 1), new Color(1f, 0.97f, 0.88f, 0.7f));
			}
		}
	}
}
