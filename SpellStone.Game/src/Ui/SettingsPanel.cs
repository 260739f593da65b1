/*
 * Builds the settings modal, which has three parts. First come music and sound-effect rows, each
 * pairing an icon toggle with a volume slider. Next is a grid of on/off toggles whose set depends
 * on desktop or mobile. Last is a button row with Credits, any buttons the caller passes, a store
 * button on iOS and Quit on desktop. The sound and toggle controls write straight into
 * App.I.Settings. Each helper returns its control along with a refresh that re-reads those
 * settings, so an icon and its slider stay in step whichever one changes.
 */
using Godot;

namespace SpellStone.Game.Ui;

public static partial class SettingsPanel
{
	/// <summary>
	/// Grabber texture, built by Knob on first use and then reused by every slider.
	/// </summary>
	private static Texture2D knob;

	/// <summary>
	/// Overload for use outside a battle, so the quit confirmation leaves out the battle-loss
	/// warning.
	/// </summary>
	public static Modal Open(Node parent, params Button[] extra) => Open(parent, false, extra);

	public static Modal Open(Node parent, bool inBattle, params Button[] extra)
	{
		var s = App.I.Settings;
		var modal = Modal.Create(parent, "Settings", PanelStyle.Parchment, 640, closeButton: true);
		// Slider moves and generic toggle changes are not saved as they happen; this save on close
		// writes them to disk.
		modal.Closing += App.I.SaveSettings;
		var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
		grid.AddThemeConstantOverride("h_separation", 24);
		grid.AddThemeConstantOverride("v_separation", 18);
		modal.Content.AddChild(grid);

		// Music and SFX each get an icon toggle and a volume slider. Unmuting at zero
		// level restores a default level.
		var (musicBox, refreshMusic) = SoundIcon("music", "Music", () => s.Music && s.MusicVolume > 0.01f);
		var musicSlider = Slider(s.MusicVolume, s.Music, v =>
		{
			s.MusicVolume = v;
			// Dragging to 0.01 or below counts as muting, so the icon turns off without a separate
			// switch.
			s.Music = v > 0.01f;
			App.I.Audio.Apply(s);
			refreshMusic();
		});
		musicBox.Pressed += () =>
		{
			// Off = muted by either switch OR zero level.
			s.Music = !(s.Music && s.MusicVolume > 0.01f);
			// Unmuting at zero level would stay silent, so the volume jumps to 0.8; for example,
			// Music off at volume 0 becomes Music on at 0.8.
			if (s.Music && s.MusicVolume <= 0.01f) s.MusicVolume = 0.8f;
			// The no-signal set stops the slider callback from recomputing Music from the value.
			// While muted, the slider shows zero but the stored volume is kept.
			musicSlider.SetValueNoSignal(s.Music ? s.MusicVolume : 0f);
			refreshMusic();
			App.I.SaveSettings();
			App.I.Audio.Play("click");
		};
		Row(grid, musicBox, "Music", musicSlider);

		var (sfxBox, refreshSfx) = SoundIcon("sfx", "Sound effects", () => s.Sfx && s.SfxVolume > 0.01f);
		var sfxSlider = Slider(s.SfxVolume, s.Sfx, v =>
		{
			s.SfxVolume = v;
			s.Sfx = v > 0.01f;
			App.I.Audio.Apply(s);
			refreshSfx();
		}, () => App.I.Audio.Play("click"));
		sfxBox.Pressed += () =>
		{
			// Same rule as music, with a 0.9 default. The click is skipped when the result is
			// muted.
			s.Sfx = !(s.Sfx && s.SfxVolume > 0.01f);
			if (s.Sfx && s.SfxVolume <= 0.01f) s.SfxVolume = 0.9f;
			sfxSlider.SetValueNoSignal(s.Sfx ? s.SfxVolume : 0f);
			refreshSfx();
			App.I.SaveSettings();
			if (s.Sfx) App.I.Audio.Play("click");
		};
		Row(grid, sfxBox, "Sound effects", sfxSlider);

		// Row adds two cells per setting, so four columns put two label-and-toggle pairs on each
		// line.
		var toggles = new GridContainer { Columns = 4, SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
		toggles.AddThemeConstantOverride("h_separation", 20);
		toggles.AddThemeConstantOverride("v_separation", 14);
		modal.Content.AddChild(toggles);
		if (!App.IsDesktop)
			Row(toggles, null, "Vibration", Toggle(() => s.Haptics, v => s.Haptics = v));
		// This toggle is inverted: On means ReducedMotion is false.
		Row(toggles, null, "Screen shake", Toggle(() => !s.ReducedMotion, v => s.ReducedMotion = !v));
		Row(toggles, null, "Damage numbers", Toggle(() => s.DamageNumbers, v => s.DamageNumbers = v));
		Row(toggles, null, "Tower info", Toggle(() => s.ShowTowerInfo, v => s.ShowTowerInfo = v));
		Row(toggles, null, "Hold to defrost", Toggle(() => s.HoldToDefrost, v => s.HoldToDefrost = v));
		if (App.IsDesktop)
		{
			// Display settings are applied at once rather than waiting for the modal to close.
			Row(toggles, null, "Fullscreen", Toggle(() => s.Fullscreen, v => { s.Fullscreen = v; App.I.ApplyDisplay(); }));
			Row(toggles, null, "VSync", Toggle(() => s.VSync, v => { s.VSync = v; App.I.ApplyDisplay(); }));
		}
		var extras = new List<Button>();
		extras.Add(UiKit.Button("Credits", ButtonStyle.Stone, new Vector2(220, 68), () => OpenCredits(parent)));
		// Caller-supplied buttons go after Credits and before the store and quit buttons.
		extras.AddRange(extra);
		if (App.I.Store.IsIos)
			extras.Add(UiKit.Button(App.I.Store.Owned ? "Full Game" : "Unlock Full Game",
				ButtonStyle.Gold, new Vector2(260, 68), () => FullGamePanel.Show(parent)));
		if (App.IsDesktop)
			extras.Add(UiKit.Button("Quit Game", ButtonStyle.Red, new Vector2(220, 68),
				() => ConfirmQuit(parent, inBattle)));
		modal.ButtonRow([.. extras]);

		modal.Content.AddChild(UiKit.Label("Version " + App.Version,
			18, UiKit.Dim, align: HorizontalAlignment.Center));
		return modal;
	}

	/// <summary>Music or SFX icon: a toggle button that swaps to the *_off art when muted.
	/// Returns the button and a refresh action.</summary>
	private static (Button box, Action refresh) SoundIcon(string icon, string label, Func<bool> on)
	{
		var box = new Button
		{
			CustomMinimumSize = Vector2.One * UiKit.Touch(52),
			ToggleMode = true,
			SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
			FocusMode = Control.FocusModeEnum.All,
			MouseDefaultCursorShape = Control.CursorShape.PointingHand,
		};
		box.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
		box.AddThemeStyleboxOverride("pressed", new StyleBoxEmpty());
		box.AddThemeStyleboxOverride("hover", UiKit.Flat(new Color(1f, .75f, .3f, .12f),
			new Color(.65f, .4f, .1f, .35f), 1, 10));
		// Reuses the hover box, so hovering looks the same whether or not the toggle is pressed.
		box.AddThemeStyleboxOverride("hover_pressed", box.GetThemeStylebox("hover"));
		box.AddThemeStyleboxOverride("focus", UiKit.Flat(Colors.Transparent, UiKit.Brown, 2, 10));
		var center = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		box.AddChild(center);
		var holder = new Control { CustomMinimumSize = new Vector2(52, 52), MouseFilter = Control.MouseFilterEnum.Ignore };
		center.AddChild(holder);
		var lit = UiKit.Icon(icon, 52);
		var off = UiKit.Icon(icon + "_off", 52);
		holder.AddChild(lit);
		holder.AddChild(off);
		// Reads the predicate each time, so after any settings change it brings the two images,
		// pressed state and tooltip into line. For example, muted music shows the _off art and the
		// tooltip "Unmute music".
		void refresh()
		{
			lit.Visible = on();
			off.Visible = !on();
			box.SetPressedNoSignal(on());
			box.TooltipText = (on() ? "Mute" : "Unmute") + " " + label.ToLowerInvariant();
		}
		refresh();
		return (box, refresh);
	}

	public static void ConfirmQuit(Node parent, bool inBattle)
	{
		var modal = Modal.Create(parent, "Quit Game?", PanelStyle.Parchment, 560, false, false);
		var body = UiKit.Label(inBattle ? "Your campaign progress is saved, but this battle will be lost." : "Your progress is saved.",
				26, align: HorizontalAlignment.Center);
		body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		body.CustomMinimumSize = new Vector2(500, 0);
		modal.Content.AddChild(body);
		// Cancelling closes only this confirmation, just like Keep Playing.
		modal.OnCancel = modal.Close;
		modal.ButtonRow(
			UiKit.Button("Keep Playing", ButtonStyle.Green, new Vector2(240, 72), modal.Close),
			UiKit.Button("Quit", ButtonStyle.Red, new Vector2(180, 72), App.I.Quit));
	}

	/// <summary>
	/// Adds exactly two cells, the icon-and-label box and then the control, so the grid's column
	/// count sets how many settings share a line.
	/// </summary>
	private static void Row(GridContainer grid, Control icon, string label, Control control)
	{
		var left = UiKit.HBox(10);
		if (icon != null) left.AddChild(icon);
		left.AddChild(UiKit.Label(label, 24, UiKit.Ink, UiKit.HeavyFont));
		left.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		grid.AddChild(left);
		grid.AddChild(control);
	}

	private static HSlider Slider(float value, bool on, Action<float> changed, Action released = null)
	{
		var s = new HSlider
		{
			MinValue = 0, MaxValue = 1, Step = .05, Value = on ? value : 0,
			CustomMinimumSize = new Vector2(320, UiKit.Touch(48)),
			SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
		};
		KeyboardFocus.Enable(s, 10);
		var track = UiKit.Flat(new Color(.42f, .29f, .18f), UiKit.Ink, 2, 10);
		track.ContentMarginTop = track.ContentMarginBottom = 7;
		s.AddThemeStyleboxOverride("slider", track);
		var fill = UiKit.Flat(UiKit.Gold, UiKit.Ink, 2, 10);
		fill.ContentMarginTop = fill.ContentMarginBottom = 7;
		s.AddThemeStyleboxOverride("grabber_area", fill);
		s.AddThemeStyleboxOverride("grabber_area_highlight", fill);
		var grabber = Knob();
		s.AddThemeIconOverride("grabber", grabber);
		s.AddThemeIconOverride("grabber_highlight", grabber);
		s.ValueChanged += v => changed((float)v);
		if (released != null) s.DragEnded += _ => released();
		return s;
	}

	/// <summary>The sliders' grabber: a gold disc with an ink rim, drawn once and shared.</summary>
	private static Texture2D Knob()
	{
		if (knob != null) return knob;
		const int size = 32;
		// The radius is 15 in the 32-pixel image: pixels nearer than 12 are gold, and the outer
		// 3-pixel band is ink.
		const float radius = size / 2f - 1f, rim = 3f;
		var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++)
			{
				float d = new Vector2(x + 0.5f - size / 2f, y + 0.5f - size / 2f).Length();
				// One pixel of falloff at the outer edge keeps the disc smooth.
				var c = d < radius - rim ? UiKit.Gold : UiKit.Ink;
				// Alpha is radius minus distance plus 0.5, clamped to 0..1, so pixels fade over
				// the last pixel; a pixel centre at distance 15 gets alpha 0.5.
				image.SetPixel(x, y, c with { A = Mathf.Clamp(radius - d + 0.5f, 0f, 1f) });
			}
		return knob = ImageTexture.CreateFromImage(image);
	}

	private static Button Toggle(Func<bool> get, Action<bool> set)
	{
		// b is declared before the assignment so the click lambda, through Refresh, can refer to
		// the button it belongs to.
		Button b = null;
		b = UiKit.Button("", ButtonStyle.Green, new Vector2(120, 56), () =>
		{
			set(!get());
			Refresh();
			App.I.Vibrate(40);
		});
		b.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
		void Refresh()
		{
			b.Text = get() ? "On" : "Off";
			// Green with "On", stone with "Off".
			UiKit.StyleButton(b, get() ? ButtonStyle.Green : ButtonStyle.Stone, 22, 26);
		}
		Refresh();
		return b;
	}

	public static void OpenCredits(Node parent)
	{
		var modal = Modal.Create(parent, "Credits", PanelStyle.Parchment, 560, closeButton: true);
		foreach (var credit in App.I.Story.Credits)
		{
			// Roles with no names are skipped, so no empty heading appears.
			if (credit.Names.Length == 0) continue;
			var group = UiKit.VBox(0, BoxContainer.AlignmentMode.Center);
			group.AddChild(UiKit.Label(credit.Role.ToUpperInvariant(),
				18, UiKit.Brown, UiKit.HeavyFont, align: HorizontalAlignment.Center));
			foreach (var n in credit.Names)
				group.AddChild(UiKit.Label(n,
					26, UiKit.Ink, UiKit.HeavyFont, align: HorizontalAlignment.Center));
			modal.Content.AddChild(group);
		}
	}
}
