using System.Linq;
using Godot;

namespace SpellStone.Game.Ui;

/// Keyboard/controller focus helpers: focus outlines, arrow/Tab navigation into
/// the topmost modal or current scene, and keeping focus inside an open modal.
public static class KeyboardFocus
{
	/// <summary>
	/// Only these actions trigger focus entry; other keys pass through Navigate untouched.
	/// </summary>
	private static readonly StringName[] Moves =
		{ "ui_up", "ui_down", "ui_left", "ui_right", "ui_focus_next", "ui_focus_prev" };

	/// Makes a control focusable and gives it a gold focus outline. A `Button`
	/// gets a themed `focus` styleBox; any other control (or drawOver) draws its
	/// outline via a child [Panel]. A released mouse click or touch drops focus.
	public static void Enable(Control c, float radius = 22f, bool drawOver = false)
	{
		c.FocusMode = Control.FocusModeEnum.All;
		// Corner radius is 6 larger than the control's because the outline expands 6 pixels on
		// every side, keeping the curves concentric.
		StyleBoxFlat box = UiKit.Flat(Colors.Transparent, UiKit.Gold, 4, (int)radius + 6);
		box.ExpandMarginLeft = box.ExpandMarginRight = box.ExpandMarginTop = box.ExpandMarginBottom = 6;
		if (c is Button b && !drawOver)
		{
			b.AddThemeStyleboxOverride("focus", box);
		}
		else
		{
			// Hidden until focus arrives and ignores the mouse, so it never steals clicks from the
			// control it covers.
			Panel outline = new() { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
			outline.AddThemeStyleboxOverride("panel", box);
			outline.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
			c.AddChild(outline);
			c.FocusEntered += () => outline.Visible = true;
			c.FocusExited += () => outline.Visible = false;
		}
		c.GuiInput += ev =>
		{
			if (ev is InputEventMouseButton { Pressed: false } or InputEventScreenTouch { Pressed: false })
				c.CallDeferred(Control.MethodName.ReleaseFocus);
		};
	}

	/// <summary>
	/// The last visible member of the group is the most recently added modal, taken as the topmost
	/// one.
	/// </summary>
	private static Control TopWindow(SceneTree tree) =>
		tree.GetNodesInGroup("modal").OfType<Control>().LastOrDefault(n => n.IsVisibleInTree());

	/// <summary>
	/// Depth-first search in child order for the first visible, fully focusable, enabled control;
	/// hidden subtrees are skipped whole.
	/// </summary>
	private static Control First(Node scope)
	{
		foreach (Node child in scope.GetChildren())
		{
			if (child is CanvasItem { Visible: false }) continue;
			if (child is Control { FocusMode: Control.FocusModeEnum.All } c && c.IsVisibleInTree()
				&& child is not BaseButton { Disabled: true })
				return c;
			if (First(child) is { } found) return found;
		}
		return null;
	}

	/// On a navigation key, hands focus to the first focusable control of the
	/// topmost modal (or the current scene) when focus is not already inside it.
	/// Returns whether it handled the key.
	public static bool Navigate(Viewport viewport, InputEvent e)
	{
		if (!Moves.Any(m => e.IsActionPressed(m))) return false;
		Node scope = TopWindow(viewport.GetTree()) ?? viewport.GetTree().CurrentScene;
		if (scope == null) return false;
		Control owner = viewport.GuiGetFocusOwner();
		// Focus already inside the scope is left alone so normal arrow navigation proceeds.
		if (owner != null && scope.IsAncestorOf(owner)) return false;
		if (First(scope) is not { } target) return false;
		target.GrabFocus();
		return true;
	}

	/// Focus must not leak onto the background while a modal is open: focus
	/// outside the topmost modal is moved back to its first focusable control.
	public static void Contain(Viewport viewport, Control focused)
	{
		if (focused == null) return;
		Control top = TopWindow(viewport.GetTree());
		if (top != null && !top.IsAncestorOf(focused))
			First(top)?.CallDeferred(Control.MethodName.GrabFocus);
	}
}
