/*
 * Provides the shared frame for full-screen modal rooms. A subclass calls BuildFrame to get a
 * dimmer, a parchment panel inside a safe area, a header row with the title and a close button,
 * and an empty Body to fill; it also plays an open animation and sound. Close runs once: it saves
 * the profile, leaves the "modal" group, fades out, then raises Closed and frees the node. Two
 * static helpers build the upgrade-point and gem counter pills.
 */
using Godot;
using SpellStone.Game.Ui;
using SpellStone.Meta;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Rooms;

/// <summary>Room 公共殼：半透明蒙層 + 羊皮紙大板 + 標題列 + 關閉鈕。</summary>
public partial class RoomPanel : Control
{
	public event Action? Closed;

	/// <summary>
	/// These properties read the App.I singleton on every access instead of caching it.
	/// </summary>
	protected App App => App.I;
	protected Profile Profile => App.Profile;
	protected DataCatalog Catalog => App.Catalog;
	/// <summary>
	/// Body and Header stay null until BuildFrame runs, so a subclass must call it before adding
	/// content.
	/// </summary>
	protected VBoxContainer Body = null!;
	protected HBoxContainer Header = null!;
	private bool closing;

	protected void BuildFrame(string title)
	{
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		Theme = UiKit.Theme;
		AddToGroup("modal");

		AddChild(UiKit.Dimmer(0.55f));
		var safe = SafeArea.Container(GetViewport(), 10);
		AddChild(safe);
		var panel = UiKit.Panel(PanelStyle.Parchment);
		safe.AddChild(panel);

		var root = UiKit.VBox(10, BoxContainer.AlignmentMode.Begin);
		panel.AddChild(root);

		Header = UiKit.HBox(16, BoxContainer.AlignmentMode.Begin);
		var t = UiKit.Title(title, 44);
		t.HorizontalAlignment = HorizontalAlignment.Left;
		Header.AddChild(t);
		Header.AddChild(UiKit.Spacer(0, 0, expand: true));
		root.AddChild(Header);

		Body = UiKit.VBox(10, BoxContainer.AlignmentMode.Begin);
		Body.SizeFlagsVertical = SizeFlags.ExpandFill;
		root.AddChild(Body);

		// The button is added after the expanding spacer, so it sits at the header's right edge.
		var close = UiKit.IconButton("close", 72f, ButtonStyle.Wood, Close);
		Header.AddChild(close);

		// 彈出動畫
		panel.PivotOffset = GetViewportRect().Size / 2f;
		// The pivot is the viewport centre, so the panel grows from 92% to full size around the
		// middle while the whole room fades in over 0.15 s.
		panel.Scale = Vector2.One * 0.92f;
		Modulate = new Color(1, 1, 1, 0);
		var tw = CreateTween().SetParallel(true);
		tw.TweenProperty(this, "modulate:a", 1f, 0.15f);
		tw.TweenProperty(panel, "scale", Vector2.One, 0.30f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
		App.Audio.Play("room_open", -3, 0.06f);
	}

	public void Close()
	{
		// The close button still takes clicks during the fade, and a close runs only once.
		if (closing) return;
		closing = true;
		App.Audio.Play("room_close", -3, 0.06f);
		App.SaveProfile();
		RemoveFromGroup("modal");
		var tw = CreateTween();
		tw.TweenProperty(this, "modulate:a", 0f, 0.15f);
		// Closed fires only after the fade ends, and the node is freed right after.
		tw.TweenCallback(Callable.From(() => { Closed?.Invoke(); QueueFree(); }));
	}

	/// <summary>強化點數計數器（紫星）。</summary>
	protected static HBoxContainer UpgradePointCounter(int n, out Label label)
	{
		var pill = UiKit.Panel(PanelStyle.Dark);
		// Upgrade points show the raw number, while gems below use thousands separators.
		var hb = UiKit.Counter("star", n.ToString(), out label, size: 30, color: UiKit.Gold);
		pill.AddChild(hb);
		var row = UiKit.HBox(12);
		row.AddChild(pill);
		return row;
	}

	/// <summary>寶石計數器（Gem 金錢）。</summary>
	protected static HBoxContainer GemCounter(int n, out Label label)
	{
		var pill = UiKit.Panel(PanelStyle.Dark);
		var hb = UiKit.Counter("gem", UiKit.Thousands(n), out label, size: 30, color: UiKit.Gem);
		pill.AddChild(hb);
		var row = UiKit.HBox(12);
		row.AddChild(pill);
		return row;
	}
}
