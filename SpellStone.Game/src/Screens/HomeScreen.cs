using Godot;
using SpellStone.Game.Dev;
using SpellStone.Game.Ui;
using SpellStone.Meta;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Screens;

/// <summary>The home screen, where Boot lands: the title, Play to pick one of the three save slots
/// (continue it, start a new game on an empty one, or delete it), settings, the full-game panel on
/// iOS and quit on desktop.</summary>
public partial class HomeScreen : Control, IBackHandler
{
	public override void _Ready()
	{
		Theme = UiKit.Theme;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Intro hands on to the home track when the game has just started, and switches back to it
		// when the world map's Main Menu returns here.
		App.I.Audio.Intro("home");

		var backdrop = new TextureRect
		{
			Texture = GD.Load<Texture2D>("res://textures/boot/launch_background.png"),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
			MouseFilter = MouseFilterEnum.Ignore
		};
		backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(backdrop);

		MarginContainer margins = SafeArea.Container(GetViewport(), 14f);
		AddChild(margins);
		var layout = new Control { MouseFilter = MouseFilterEnum.Ignore };
		margins.AddChild(layout);

		var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
		center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		layout.AddChild(center);
		var col = UiKit.VBox(28, BoxContainer.AlignmentMode.Center);
		var title = UiKit.Title("Spell & Stone", 88, new Color("f5d99b"));
		col.AddChild(title);
		var play = UiKit.Button("Play", ButtonStyle.Gold, new Vector2(320, 92), ShowSlots, 40);
		col.AddChild(play);
		center.AddChild(col);

		// Settings in the bottom-left corner, as on the world map; the store and quit on the right.
		var gear = UiKit.IconButton("gear", 88, ButtonStyle.Wood, () => SettingsPanel.Open(this), "Settings", false, true);
		gear.SetAnchorsPreset(LayoutPreset.BottomLeft, keepOffsets: false);
		gear.GrowVertical = GrowDirection.Begin;
		layout.AddChild(gear);
		var corner = UiKit.HBox(12);
		corner.SetAnchorsPreset(LayoutPreset.BottomRight, keepOffsets: false);
		corner.GrowHorizontal = GrowDirection.Begin;
		corner.GrowVertical = GrowDirection.Begin;
		if (App.I.Store.IsIos)
			corner.AddChild(UiKit.Button(App.I.Store.Owned ? "Full Game" : "Unlock Full Game", ButtonStyle.Gold,
				new Vector2(280, 72), () => FullGamePanel.Show(this), 26));
		if (App.IsDesktop)
			corner.AddChild(UiKit.Button("Quit", ButtonStyle.Red, new Vector2(180, 72), () => SettingsPanel.ConfirmQuit(this, false), 26));
		layout.AddChild(corner);
		play.CallDeferred(Control.MethodName.GrabFocus);

		switch (App.I.Dev.Shot)
		{
			case "home": Screenshot.CaptureAfter(this, 1.0f); break;
			case "slots": ShowSlots(); Screenshot.CaptureAfter(this, 1.0f); break;
			case "difficulty":
				// The chooser for the first empty slot, over the slot list it opens from.
				ShowSlots();
				ChooseDifficulty(Enumerable.Range(0, SaveSlots.Count).FirstOrDefault(i => App.I.Slots.Summary(i) == null));
				Screenshot.CaptureAfter(this, 1.0f);
				break;
			case "unlock": FullGamePanel.Show(this); Screenshot.CaptureAfter(this, 1.0f); break;
		}
	}

	/// <summary>Back with nothing open asks before quitting, as the Quit button does.</summary>
	public void Back() => SettingsPanel.ConfirmQuit(this, false);

	private Modal? slots;

	/// <summary>The three slots, the last one played first in focus.</summary>
	private void ShowSlots()
	{
		slots?.Close();
		slots = Modal.Create(this, "Choose a Save", PanelStyle.Parchment, 1100, closeButton: true, dismissOnBackdrop: true);
		var row = UiKit.HBox(24, BoxContainer.AlignmentMode.Center);
		slots.Content.AddChild(row);
		Button? focus = null;
		for (int slot = 0; slot < SaveSlots.Count; slot++)
		{
			var main = SlotCard(row, slot);
			if (main != null && (focus == null || slot == App.I.Settings.LastSlot)) focus = main;
		}
		focus?.CallDeferred(Control.MethodName.GrabFocus);
	}

	/// <summary>One slot's card; returns its main button, or null when the slot offers none.</summary>
	private Button? SlotCard(HBoxContainer row, int slot)
	{
		var card = UiKit.Panel(PanelStyle.SoftPanel);
		card.CustomMinimumSize = new Vector2(320, 380);
		var body = UiKit.VBox(10, BoxContainer.AlignmentMode.Center);
		card.AddChild(body);
		row.AddChild(card);
		body.AddChild(UiKit.Label($"Slot {slot + 1}", 32, UiKit.Brown, UiKit.TitleFont, align: HorizontalAlignment.Center));

		SlotSummary? s = App.I.Slots.Summary(slot);
		if (s == null)
		{
			body.AddChild(UiKit.Label("Empty", 26, UiKit.Dim, align: HorizontalAlignment.Center));
			var start = UiKit.Button("New Game", ButtonStyle.Green, new Vector2(240, 72), () => ChooseDifficulty(slot), 28);
			body.AddChild(start);
			return start;
		}
		// Damaged and newer files carry no readable profile: say what that means, and offer only
		// what is safe for them.
		if (s.State is SlotState.Damaged or SlotState.Newer)
		{
			body.AddChild(Note(s.State == SlotState.Newer
				? "Saved by a newer version of the game. Update the game to play it; this slot is left untouched."
				: "This save can't be read, nor its backup. Deleting the slot keeps a copy of the damaged file aside.",
				s.State == SlotState.Newer ? UiKit.Brown : UiKit.Red));
			if (s.State == SlotState.Newer) return null;
			var remove = UiKit.Button("Delete", ButtonStyle.Red, new Vector2(200, 64), () => ConfirmDelete(slot), 24);
			body.AddChild(remove);
			return remove;
		}

		var difficulty = UiKit.HBox(8, BoxContainer.AlignmentMode.Center);
		difficulty.AddChild(UiKit.Label(App.I.Catalog.Difficulty(s.Difficulty).Name, 24, UiKit.Ink, UiKit.HeavyFont));
		if (s.Difficulty == Difficulty.Expert) difficulty.AddChild(UiKit.ExpertBadge(18));
		body.AddChild(difficulty);
		body.AddChild(UiKit.Label($"Maps {s.LevelsCompleted} / {App.I.Catalog.Levels.Count}", 24, UiKit.Brown, align: HorizontalAlignment.Center));
		var counters = UiKit.HBox(18, BoxContainer.AlignmentMode.Center);
		counters.AddChild(UiKit.Counter("star", $"{s.Stars} / {s.MaxStars}", out _, 24, UiKit.Gold));
		counters.AddChild(UiKit.Counter("gem", UiKit.Thousands(s.Gems), out _, 24, UiKit.Gem));
		body.AddChild(counters);
		if (s.Achievement is { } honour) body.AddChild(AchievementCrest.Badge(honour, s.Difficulty, compact: true));
		if (s.State == SlotState.Recovered)
			body.AddChild(Note("The last save was damaged, so this slot was restored from its backup. The damaged file is kept aside.", UiKit.Brown));
		var play = UiKit.Button("Continue", ButtonStyle.Gold, new Vector2(240, 72), () => Continue(slot), 28);
		body.AddChild(play);
		body.AddChild(UiKit.Button("Delete", ButtonStyle.Stone, new Vector2(160, 56), () => ConfirmDelete(slot), 22));
		return play;
	}

	private static Label Note(string text, Color color)
	{
		var note = UiKit.Label(text, 19, color, align: HorizontalAlignment.Center);
		note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		note.CustomMinimumSize = new Vector2(280, 0);
		return note;
	}

	private void Continue(int slot)
	{
		var (_, profile) = App.I.Slots.Open(slot);
		// The file can change between the list and the tap; the list is rebuilt to show why.
		if (profile == null) { Notice.Show("That save couldn't be opened.", 4); ShowSlots(); return; }
		Enter(slot, profile);
	}

	private static void Enter(int slot, Profile profile)
	{
		App.I.StartSlot(slot, profile);
		App.I.Router.Go(SceneRouter.WorldMap);
	}

	/// <summary>A new game on an empty slot, on a difficulty the catalog offers.</summary>
	private void ChooseDifficulty(int slot)
	{
		var modal = Modal.Create(this, "New Game", PanelStyle.Parchment, 760, closeButton: true, dismissOnBackdrop: true);
		var list = UiKit.VBox(14, BoxContainer.AlignmentMode.Center);
		modal.Content.AddChild(list);
		Button? normal = null;
		foreach (DifficultyDef d in App.I.Catalog.Difficulties)
		{
			var pick = UiKit.Button(d.Name, d.Id == Difficulty.Expert ? ButtonStyle.Red : ButtonStyle.Gold, new Vector2(300, 72), () =>
			{
				modal.Close();
				Enter(slot, Progression.NewProfile(App.I.Catalog, d.Id));
			}, 28);
			var line = UiKit.HBox(18);
			line.AddChild(pick);
			var about = UiKit.Label(d.Description, 22, UiKit.Brown);
			about.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			about.CustomMinimumSize = new Vector2(360, 0);
			line.AddChild(about);
			list.AddChild(line);
			if (d.Id == Difficulty.Normal) normal = pick;
		}
		normal?.CallDeferred(Control.MethodName.GrabFocus);
	}

	private void ConfirmDelete(int slot)
	{
		var modal = Modal.Create(this, $"Delete Slot {slot + 1}?", PanelStyle.Parchment, 560);
		modal.Content.AddChild(Note("Every map, star, gem and hero in this slot will be lost.", UiKit.Ink));
		modal.OnCancel = modal.Close;
		var keep = UiKit.Button("Keep", ButtonStyle.Green, new Vector2(200, 72), modal.Close);
		modal.ButtonRow(keep, UiKit.Button("Delete", ButtonStyle.Red, new Vector2(200, 72), () =>
		{
			App.I.Slots.Delete(slot);
			modal.Close();
			ShowSlots();
		}));
		keep.CallDeferred(Control.MethodName.GrabFocus);
	}
}
