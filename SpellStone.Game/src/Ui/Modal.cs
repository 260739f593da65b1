/*
 * Builds a full-screen overlay that dims the screen, centres a styled panel holding a content
 * column, and animates in and out. Create assembles the nodes and joins the "modal" group, which
 * other code searches for the topmost visible modal. It then attaches the overlay to the parent
 * and defers the entrance animation. Close and Cancel share a closing flag, so the exit runs only
 * once. ProcessMode Always and Process-mode tweens keep the overlay responsive and animating while
 * the tree is paused.
 */
using System;
using Godot;
using Godot.Collections;

namespace SpellStone.Game.Ui;

/// Dim backdrop + panel + fade/pop animation. Add content to Content; optional title and close button.
public partial class Modal : Control
{
	public PanelContainer Panel { get; private set; }
	public VBoxContainer Content { get; private set; }
	/// Invoked when the modal is closing (e.g. to clear selection outlines).
	public event Action Closing;

	public Action OnCancel { get; set; }

	public static Modal Create(Node parent, string title = null, PanelStyle style = PanelStyle.Parchment,
		float minWidth = 560, bool closeButton = false, bool dismissOnBackdrop = false)
	{
		Modal m = new() { Name = "Modal", ProcessMode = ProcessModeEnum.Always };
		m.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		m.Theme = UiKit.Theme;
		m.AddToGroup("modal");
		// Cancel closes by default only when the user already has a visible way to dismiss the
		// modal.
		m.closable = closeButton || dismissOnBackdrop;

		ColorRect dim = UiKit.Dimmer(0.6f);
		m.AddChild(dim);
		if (dismissOnBackdrop)
			dim.GuiInput += ev =>
			{
				// Dismisses on the release of a left click on the dim area; the panel sits above
				// the dim, so clicks on the panel never reach it.
				if (ev is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left })
					m.Close();
			};

		CenterContainer center = new() { MouseFilter = MouseFilterEnum.Ignore };
		center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		m.AddChild(center);

		m.Panel = UiKit.Panel(style);
		m.Panel.CustomMinimumSize = new Vector2(minWidth, 0);
		center.AddChild(m.Panel);

		m.Content = UiKit.VBox(16);
		m.Panel.AddChild(m.Content);

		if (title != null)
			m.Content.AddChild(UiKit.Title(title, 44));

		if (closeButton)
		{
			Button close = UiKit.IconButton("close", 64,
				ButtonStyle.Wood, m.Close);
			close.SetAnchorsPreset(LayoutPreset.TopRight);
			m.AddChild(close);
			// Places the close button so 30% of its width sticks out past the panel's right edge
			// and 30% of its height rises above the panel's top. The panel's global rectangle
			// comes from its parent's global position plus its local position.
			void Reposition()
			{
				Rect2 r = new(m.Panel.GetParent<Control>().GlobalPosition + m.Panel.Position, m.Panel.Size);
				close.GlobalPosition = new(r.End.X - close.Size.X * 0.7f, r.Position.Y - close.Size.Y * 0.3f);
			}
			m.Panel.Resized += Reposition;
			m.Panel.ItemRectChanged += Reposition;
		}

		parent.AddChild(m);
		// Deferred so the panel is laid out first, giving AnimateIn a real Size for the pivot.
		m.CallDeferred(MethodName.AnimateIn);
		return m;
	}

	private void AnimateIn()
	{
		// A centred pivot makes the pop from 0.7 to full scale grow outward from the middle.
		Panel.PivotOffset = Panel.Size / 2;
		Panel.Scale = Vector2.One * 0.7f;
		Modulate = new Color(1, 1, 1, 0);
		Tween t = CreateTween().SetParallel();
		t.SetPauseMode(Tween.TweenPauseMode.Process);
		t.TweenProperty(this, "modulate:a", 1f, 0.18);
		t.TweenProperty(Panel, "scale", Vector2.One, 0.35).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
	}

	public void Cancel()
	{
		if (closing) return;
		// A non-null OnCancel replaces the default close, which lets the caller decide.
		if (OnCancel != null) OnCancel();
		else if (closable) Close();
	}

	private bool closing;
	private bool closable;

	public void Close()
	{
		if (closing) return;
		closing = true;
		Closing?.Invoke();
		// Leaving the group at once lets topmost-modal lookups skip this modal during its
		// fade-out.
		RemoveFromGroup("modal");
		Tween t = CreateTween().SetParallel();
		t.SetPauseMode(Tween.TweenPauseMode.Process);
		t.TweenProperty(this, "modulate:a", 0f, 0.15);
		t.TweenProperty(Panel, "scale", Vector2.One * 0.85f, 0.15);
		// Chain waits for both parallel tweens before freeing the node.
		t.Chain().TweenCallback(Callable.From(QueueFree));
	}

	public HBoxContainer ButtonRow(params Button[] buttons)
	{
		HBoxContainer row = UiKit.HBox(18, BoxContainer.AlignmentMode.Center);
		foreach (Button b in buttons) row.AddChild(b);
		Content.AddChild(row);
		return row;
	}
}
