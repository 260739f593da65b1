using System;
using Godot;

namespace SpellStone.Game.Ui;

/// <summary>The usable content rect in Godot units. iOS and Android take the reported
/// display safe area. Elsewhere a wide, high-density preview keeps fixed notch and
/// home-indicator insets.</summary>
public static class SafeArea
{
	public static Rect2 Rect(Viewport viewport)
	{
		var full = viewport.GetVisibleRect();
		var size = full.Size;
		// Converts physical pixels to Godot units by comparing screen pixel height to viewport
		// height; the floor of 1 keeps a zero-height viewport from dividing by zero.
		float p2u = App.I.ScreenPixels.Y / Math.Max(1f, size.Y);
		var os = OS.GetName();
		if (os is "iOS" or "Android")
		{
			var s = DisplayServer.GetDisplaySafeArea();
			// The display safe area is in physical pixels, so both corners are scaled into
			// viewport units before use.
			var pos = new Vector2(s.Position.X, s.Position.Y) / p2u;
			// Scaled as a size, not an end point: Rect2 takes position and size.
			var safeSize = new Vector2(s.Size.X, s.Size.Y) / p2u;
			return new Rect2(pos, safeSize);
		}
		// A wide, high-density preview still needs notch/home-indicator insets.
		if (App.I.Dev.PixelsPerPoint >= 3 && size.X / size.Y > 2f)
		{
			float k = App.I.UnitsPerPoint;
			// Insets scale with units per point, so the preview matches across window scales.
			float side = 59 * k, cap = 21 * k;
			return new Rect2(side, 0, size.X - side * 2, size.Y - cap);
		}
		return new Rect2(Vector2.Zero, size);
	}

	/// <summary>A full-screen, mouse-ignoring MarginContainer whose margins track the safe
	/// area plus a gutter.</summary>
	public static MarginContainer Container(Viewport viewport, float gutter = 14f)
	{
		var m = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		m.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		void Apply()
		{
			var size = viewport.GetVisibleRect().Size;
			var safe = Rect(viewport);
			m.AddThemeConstantOverride("margin_left", (int)(safe.Position.X + gutter));
			m.AddThemeConstantOverride("margin_top", (int)(safe.Position.Y + gutter));
			// Right and bottom margins are the gap between the safe rect's end and the full size,
			// plus the gutter.
			m.AddThemeConstantOverride("margin_right", (int)(size.X - safe.End.X + gutter));
			m.AddThemeConstantOverride("margin_bottom", (int)(size.Y - safe.End.Y + gutter));
		}
		Apply();
		// Margins are recomputed on every resize; the handler is detached when the container
		// leaves the tree so the viewport never calls into a freed node.
		viewport.SizeChanged += Apply;
		m.TreeExiting += () => viewport.SizeChanged -= Apply;
		return m;
	}
}
