/*
 * Shows a dialogue panel with a portrait and name that drops in from above the top centre, types
 * out a series of lines, and slides away after the last one. Show frees any existing sibling
 * panel, adds the new one and builds it, deferring the drop so the panel has a size before it is
 * placed offscreen. Clicks, the ui_accept key and an idle timeout all go through Advance, which
 * first finishes a running typing tween and otherwise moves to the next line or closes. Once
 * closing is set, nothing advances again.
 */
using System;
using System.Linq;
using Godot;
using SpellStone.Game.Ui;

namespace SpellStone.Game.Story;

/// <summary>A character speech panel will slide down from above the screen.</summary>
public partial class SageSpeech : Control
{
	public static readonly Color Ink = new("1f3d73");
	public static readonly Color Glow = new("6fd6f0");

	string[] lines = Array.Empty<string>();
	/// <summary>
	/// -1 means no line is shown yet; the first Advance after the drop sets it to 0, and _Process
	/// does not count idle time until then.
	/// </summary>
	int index = -1;
	Label text; PanelContainer panel; Tween typing;
	float idle;
	bool closing;

	public static SageSpeech Show(Node parent, string[] lines, float delay = 0, float y = 112f)
	{
		// QueueFree deletes at the end of the frame, so the old panel is still drawn for that
		// frame.
		foreach (var old in parent.GetChildren(false).OfType<SageSpeech>())
		{
			old.QueueFree(); // only one sage is enough
		}
		var s = new SageSpeech { lines = lines, MouseFilter = MouseFilterEnum.Ignore, Theme = UiKit.Theme };
		s.SetAnchorsAndOffsetsPreset(LayoutPreset.CenterTop, LayoutPresetMode.Minsize);
		parent.AddChild(s);
		s.Build(y, delay);
		return s;
	}

	/// <summary>The character's head shown in a clip circle.</summary>
	public static Control Bust(float size)
	{
		var panel = new Panel
		{
			CustomMinimumSize = new Vector2(size, size),
			MouseFilter = MouseFilterEnum.Ignore,
			ClipChildren = CanvasItem.ClipChildrenMode.AndDraw,
		};
		panel.AddThemeStyleboxOverride("panel", UiKit.Flat(new Color("cfe6f0"), new Color("cfe6f0"), 0, (int)(size / 2)));
		var pic = UiKit.Picture(App.I.Story.SageArt, size * 2.2f);
		// For size 96 the picture is 211.2 wide and k is about 0.81, giving an offset of roughly
		// (-33.2, 6.9).
		float k = size * 2.2f / 260f; // scale of the art
		pic.Position = new Vector2(size * 0.5f - 100 * k, size * 0.58f - 60 * k); // face on the top quarter
		panel.AddChild(pic);
		var ring = new Control
		{
			CustomMinimumSize = new Vector2(size, size),
			MouseFilter = MouseFilterEnum.Ignore,
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
		};
		ring.AddChild(panel);
		// The outline is a sibling added after the clipped panel, so it draws on top and is not
		// clipped.
		var frame = new Panel { MouseFilter = MouseFilterEnum.Ignore, Size = new Vector2(size, size) };
		var outline = UiKit.Flat(Colors.Transparent, Ink, 4, (int)(size / 2));
		outline.DrawCenter = false;
		frame.AddThemeStyleboxOverride("panel", outline);
		ring.AddChild(frame);
		return ring;
	}

	void Build(float y, float delay)
	{
		// the banner will slidedown the top
		panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
		var st = UiKit.Flat(UiKit.Parchment, Ink, 4, 22, 0, new Color(0, 0, 0, 0.35f), 10, new Vector2(0, 4));
		st.ContentMarginLeft = 12; st.ContentMarginRight = 22; st.ContentMarginTop = st.ContentMarginBottom = 10;
		panel.AddThemeStyleboxOverride("panel", st);

		var row = UiKit.HBox(16);
		row.AddChild(Bust(96));
		var col = UiKit.VBox(2);
		col.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		col.AddChild(UiKit.Label(App.I.Story.SageFullName, 20, Ink, UiKit.HeavyFont));
		text = UiKit.Label("", 26, UiKit.Ink, UiKit.HeavyFont);
		text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		text.CustomMinimumSize = new Vector2(560, 64);
		col.AddChild(text);
		var tap = UiKit.Label("Tap to continue", 16, UiKit.Dim, UiKit.BodyFont); tap.HorizontalAlignment = HorizontalAlignment.Right;
		col.AddChild(tap);
		row.AddChild(col);

		panel.AddChild(row);
		AddChild(panel);
		panel.GuiInput += ev =>
		{
			// Only the press counts, so one click advances once, not twice.
			if (ev is not InputEventMouseButton mb || !mb.Pressed)
			{
				return;
			}
			panel.AcceptEvent();
			Advance();
		};
		// Deferred because panel.Size is only known after layout, and DropIn needs it.
		CallDeferred(nameof(DropIn), y, delay);
	}

	void DropIn(float y, float delay)
	{
		// Half the width to the left centres the panel on this centre-top anchored control; the
		// height plus 20 hides it above the top.
		panel.Position = new Vector2(-panel.Size.X / 2, -panel.Size.Y - 20);
		var tw = CreateTween();
		tw.TweenInterval(delay);
		tw.TweenCallback(Callable.From(() => App.I.Audio.Play("page", -4)));
		tw.TweenProperty(panel, "position:y", y, 0.45f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
		// The first line starts typing only after the panel has landed.
		tw.TweenCallback(Callable.From(Advance));
	}

	void Advance()
	{
		if (closing)
		{
			return;
		}
		idle = 0;
		// A tap during typing reveals the whole line instead of skipping it.
		if (typing is not null && typing.IsValid() && typing.IsRunning())
		{
			typing.Kill();
			text.VisibleRatio = 1;
			return;
		}
		if (++index >= lines.Length)
		{
			Close();
			return;
		}
		// The drop already played this sound for the first line.
		if (index > 0)
		{
			App.I.Audio.Play("page", -4);
		}
		text.Text = lines[index];
		text.VisibleRatio = 0;
		typing = CreateTween();
		// At 0.025 s per character, a 40-character line types in 1 s.
		typing.TweenProperty(text, "visible_ratio", 1f, text.Text.Length * 0.025f);
	}

	public override void _UnhandledKeyInput(InputEvent e)
	{
		if (!e.IsActionPressed("ui_accept"))
		{
			return;
		}
		// Marks the key as handled so no other node reacts to the same press.
		GetViewport().SetInputAsHandled();
		Advance();
	}

	public override void _Process(double delta)
	{
		if (closing || index < 0 || (typing is not null && typing.IsValid() && typing.IsRunning()))
		{
			return; // sage talking now
		}
		idle += (float)delta;
		// A 40-character line waits 2.5 + 1.2 = 3.7 s before it auto-advances.
		if (idle > 2.5f + text.Text.Length * 0.03f)
		{
			Advance();
		}
	}

	public void Close()
	{
		if (closing)
		{
			return;
		}
		// Setting this first blocks Advance and _Process during the slide-out, so the panel cannot
		// close twice.
		closing = true;
		var tw = CreateTween();
		tw.TweenProperty(panel, "position:y", -panel.Size.Y - 20, 0.35f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
		tw.TweenCallback(Callable.From(QueueFree));
	}
}
