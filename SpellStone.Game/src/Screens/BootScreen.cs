/*
 * Shows the boot loading screen, a painted backdrop with title, loading line and progress bar,
 * while the art library preloads, then hands off to the first real screen. `_Ready` builds the UI
 * and creates the preload enumerator. `_Process` steps that enumerator in small time slices each
 * frame and copies each yielded fraction into the bar. When the enumerator runs out, `Continue`
 * picks the destination from the dev arguments, falling back to Home. The dev screenshot modes
 * return from `_Ready` before preloading starts, so they never reach `Continue`.
 */
using System.Collections.Generic;
using Godot;
using SpellStone.Game.Dev;
using SpellStone.Game.Ui;
using SpellStone.Meta;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Screens;

/// <summary>First scene of the game. Painted loading screen while the art library preloads, then
/// straight to the Home Village.</summary>
public partial class BootScreen : Control
{
	/// <summary>
	/// The bar's range is 0 to 1 (`MaxValue` = 1), matching the fractions yielded by the preload
	/// enumerator.
	/// </summary>
	private ProgressBar bar;
	/// <summary>
	/// Null means there is nothing left to step, so `_Process` does nothing.
	/// </summary>
	private IEnumerator<float> work;

	public override void _Ready()
	{
		if (App.I.Dev.Shot is "boot" or "boot-splash" or "boot-background" && GetViewport() is not SubViewport)
		{
			// Dev screenshots capture from a throwaway viewport: show the real boot screen in
			// the main viewport instead.
			Callable.From(() => App.I.ShowShot("res://scenes/Boot.tscn")).CallDeferred();
			return;
		}
		Theme = UiKit.Theme;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

		// "boot-background" swaps in a different texture and adds a shader, and it skips all the
		// overlay UI below.
		bool bareBackground = App.I.Dev.Shot == "boot-background";
		var backdrop = new TextureRect
		{
			Texture = GD.Load<Texture2D>(bareBackground ? "res://textures/boot/cave.png" : "res://textures/boot/launch_background.png"),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
			Material = bareBackground ? new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/boot_background.gdshader") } : null,
			MouseFilter = MouseFilterEnum.Ignore
		};
		backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(backdrop);

		if (bareBackground)
		{
			// Backdrop only: no text or progress.
			Screenshot.CaptureAfter(this, 0.5f);
			return;
		}

		var center = new CenterContainer();
		center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(center);
		var col = UiKit.VBox(18, BoxContainer.AlignmentMode.Center);

		// Rule + diamond + title + loading line.
		var ruleRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
		ruleRow.AddThemeConstantOverride("separation", 18);
		ruleRow.AddChild(Rule());
		ruleRow.AddChild(UiKit.Label("◇", 38, new Color("e6bc73"), null, 2, new Color("241610"), HorizontalAlignment.Left));
		ruleRow.AddChild(Rule());
		col.AddChild(ruleRow);
		var title = UiKit.Title("Spell & Stone", 88, new Color("f5d99b"));
		title.AddThemeConstantOverride("outline_size", 6); title.AddThemeColorOverride("font_outline_color", new Color("291a15"));
		col.AddChild(title);
		var sub = UiKit.Label("Carving runes…", 28, new Color("e4d6c2"), null, 3, new Color("241610"), HorizontalAlignment.Center);
		col.AddChild(sub);
		var barHolder = new CenterContainer { CustomMinimumSize = new Vector2(0, 36) };
		bar = new ProgressBar { CustomMinimumSize = new Vector2(380, 10), ShowPercentage = false, MaxValue = 1 };
		bar.AddThemeStyleboxOverride("background", UiKit.Flat(new Color(.06f, .04f, .03f, .85f), new Color("967447"), 1, 5));
		bar.AddThemeStyleboxOverride("fill", UiKit.Flat(new Color("e9bc70"), new Color("ffdf9c"), 1, 4));
		barHolder.AddChild(bar);
		col.AddChild(barHolder);
		center.AddChild(col);

		string shot = App.I.Dev.Shot;
		if (shot is "boot" or "boot-splash")
		{
			// Dev captures of the boot moment: a part-filled bar, and for the splash
			// shot the loading line and bar faded out.
			bar.Value = 0.42;
			if (App.I.Dev.Shot == "boot-splash") { sub.Modulate = Colors.Transparent; barHolder.Modulate = Colors.Transparent; }
			Screenshot.CaptureAfter(this, 0.50f);
			return;
		}

		// Creating the enumerator does no loading yet; `_Process` drives it, so the built screen
		// is drawn before the first asset loads.
		work = App.I.Art.Preload("ui", "units", "towers", "props", "home").GetEnumerator();
	}

	private static ColorRect Rule() => new()
	{ CustomMinimumSize = new Vector2(84, 1), SizeFlagsVertical = SizeFlags.ShrinkCenter, Color = new Color(.9f, .72f, .43f, .55f) };

	public override void _Process(double delta)
	{
		if (work == null) return;
		// A budget of about 24 ms per frame keeps the screen redrawing during preload. Because
		// `end` lies in the future, at least one step runs per frame, and a slow step still runs
		// to completion.
		ulong end = Time.GetTicksMsec() + 24;
		while (Time.GetTicksMsec() < end)
		{
			// `work` is cleared before `Continue` so later frames do nothing even if this node is
			// not freed at once.
			if (!work.MoveNext()) { work = null; Continue(); return; }
			bar.Value = work.Current;
		}
	}

	private void Continue()
	{
		DevArgs dev = App.I.Dev;
		// The cutscene preview bypasses the router: it is attached to the root, made the current
		// scene, and the boot screen frees itself.
		if (dev.MalgrimCutscenes)
		{
			var preview = new MalgrimCutscenePreview();
			GetTree().Root.AddChild(preview);
			GetTree().CurrentScene = preview;
			QueueFree();
			return;
		}
		// Subscene captures can override the first screen (?shot=battle|troops|radial|special|effects|tutorial|wavebanner, ?map=N)
		string dest = dev.Shot switch
		{
			null or "home" or "slots" or "difficulty" or "unlock" => "res://scenes/Home.tscn",
			"wavebanner" or "battle" or "troops" or "radial" or "summons" or "special" or "villain" or "effects" or "tutorial" or "briefing" or "showcase" => "res://scenes/Battle.tscn",
			_ => "res://scenes/WorldMap.tscn"
		};
		// An achievement preview forces the world map whatever the shot says.
		if (dev.AchievementPreview != null) dest = "res://scenes/WorldMap.tscn";
		if (dev.Shot != null)
		{
			// For example, with 12 catalog levels a dev level of 0 becomes 1 and 40 becomes 12.
			App.I.PendingLevel = Math.Clamp(dev.Level, 1, App.I.Catalog.Levels.Count);
			App.I.PendingMission = dev.Mission;
		}
		// A map number jumps straight into that battle, but only when neither a shot nor an
		// achievement preview is requested.
		if (dev.Map > 0 && dev.Shot == null && dev.AchievementPreview == null)
		{
			App.I.PendingLevel = Math.Clamp(dev.Map, 1, App.I.Catalog.Levels.Count);
			App.I.Router.Go("res://scenes/Battle.tscn");
			return;
		}
		if (dev.Shot == "slots")
		{
			// Seeds slot 0 with a fresh Normal profile that has won campaign level 1 with 3 stars
			// and 19 lives left, so the slot screen has data to show.
			var demo = Progression.NewProfile(App.I.Catalog, Difficulty.Normal);
			Progression.ApplyBattleResult(demo, App.I.Catalog, 1, new BattleResult { Won = true, LivesLeft = 19, Stars = 3 }, demo.SelectedHero, Mission.Campaign);
			App.I.Slots.Save(0, demo);
		}
		// Shot mode goes through `ShowShot` for capture; normal runs use the router.
		if (dev.Shot != null) App.I.ShowShot(dest);
		else App.I.Router.Go(dest);
	}
}
