/*
 * Runs the battle screen's overlays and end-of-battle flow: hero special effects, a fading HUD
 * flash, the pause menu, first-encounter intro cards and the victory or defeat results. The
 * methods share the `ended` flag, `holdSpot`, the `introCards` queue with its single `introModal`,
 * and the scene tree's paused state. `EndBattle` sets `ended` before anything else, so a later
 * `ShowPause` returns without opening. Intro cards pause the tree when the first card opens and
 * unpause only after the queue is empty. Results tweens use Process pause mode, so they animate
 * whether or not the tree is paused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SpellStone.Meta;
using SpellStone.Sim;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Data;
using SpellStone.Game.Story;
using SpellStone.Game.Ui;
using SpellStone.Game.WorldMap;
using static SpellStone.Game.Ui.UiKit;

namespace SpellStone.Game.Battle;

/// <summary>The game screen: drives BattleSim, turns events into motion.</summary>
public partial class BattleScreen : Node2D, IBackHandler
{
	/// <summary>
	/// Picks effects by the player hero's special kind. A null hero, or a kind with no case here,
	/// plays nothing.
	/// </summary>
	void SpecialFx(BattleEvent ev, Vector2 pos)
	{
		switch (sim.Hero?.Hero?.Special.Kind)
		{
			case HeroSpecialKind.Flurry:
				// Flurry draws at two points, the event's (X2, Y2) and `pos`, each lifted 40 px,
				// with smoke under sparks at both.
				foreach (var p in new[] { new Vector2(ev.X2, ev.Y2), pos })
				{
					Fx.Burst(fx, p + new Vector2(0, -40), new Color(0.22f, 0.16f, 0.32f, 0.9f), 16, 160, "smoke", 0.9f, 0.6f, -60f);
					Fx.Burst(fx, p + new Vector2(0, -40), new Color("c9a8ff"), 10, 220, "spark", 0.45f, 0.4f, 0);
				}
				App.I.Audio.Play("sword"); break;
			case HeroSpecialKind.Treants:
				Fx.Dust(fx, pos, 2.2f);
				Fx.Burst(fx, pos + new Vector2(0, -30), new Color("8ad06a"), 22, 260f, "splinter", 0.9f, 0.8f, 400f);
				cam.Shake(0.25f); break;
		}
	}

	/// <summary>
	/// The rect ignores the mouse so clicks pass through it while it fades. Its alpha tweens to 0
	/// over 0.5 s and then the rect frees itself.
	/// </summary>
	void FlashScreen(Color color)
	{
		// Non-dimming flash rides the HUD (which survives the world dim).
		var rect = new ColorRect { Color = color, MouseFilter = Control.MouseFilterEnum.Ignore };
		rect.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		hudLayer.AddChild(rect);
		var tw = rect.CreateTween();
		tw.TweenProperty(rect, "color:a", 0f, 0.5);
		tw.TweenCallback(Callable.From(rect.QueueFree));
	}

	void ShowPause()
	{
		// After `EndBattle` has set `ended`, the pause menu can no longer open over the results.
		if (ended)
		{
			return;
		}

		// `holdSpot` is reset to -1 before pausing, the same step `ShowIntroCard` takes.
		holdSpot = -1;
		GetTree().Paused = true;
		var m = Modal.Create(hudLayer, "Paused", dismissOnBackdrop: false);
		var settings = App.I.Settings;
		var toggles = HBox(18);
		// Each toggle saves settings as soon as it flips, so there is no separate confirm step.
		toggles.AddChild(SettingToggle("music", () => settings.Music, v => { settings.Music = v; App.I.SaveSettings(); }));
		toggles.AddChild(SettingToggle("sfx", () => settings.Sfx, v => { settings.Sfx = v; App.I.SaveSettings(); App.I.Audio.Play("click"); }));
		toggles.AddChild(IconButton("gear", 88, ButtonStyle.Wood, () => SettingsPanel.Open(hudLayer, true), "Settings"));
		m.Content.AddChild(toggles);
		// Back or cancel does the same as Resume. Every exit from this modal unpauses the tree
		// before closing or routing, so a new scene never starts paused.
		m.OnCancel = () => { m.Close(); GetTree().Paused = false; };
		var resume = Button("Resume", ButtonStyle.Green, new Vector2(320, 76), () => { m.Close(); GetTree().Paused = false; });
		// Restart reloads the battle scene through the router rather than resetting this screen.
		var restart = Button("Restart", ButtonStyle.Stone, new Vector2(320, 76), () => { m.Close(); GetTree().Paused = false; App.I.Router.Go(SceneRouter.Battle); });
		var quit = Button("World Map", ButtonStyle.Red, new Vector2(320, 76), () => { m.Close(); GetTree().Paused = false; App.I.Router.Go(SceneRouter.WorldMap); });
		foreach (var b in new[] { resume, restart, quit })
		{
			var row = HBox(0);
			row.AddChild(b);
			m.Content.AddChild(row);
		}
	}

	/// <summary>Music/SFX on-off button: icon art with a greyed copy laid over it when off.</summary>
	public static Button SettingToggle(string icon, Func<bool> get, Action<bool> set)
	{
		// Both locals are assigned before `Refresh` first runs. They are declared early only so
		// the click lambda can capture them.
		TextureRect on = null!, off = null!;

		void Refresh()
		{
			on.Visible = get();
			off.Visible = !get();
		}

		// A click flips the value through `get`/`set`, then refreshes which icon shows.
		var b = IconButton(icon, 88, ButtonStyle.Wood, () => { set(!get()); Refresh(); });
		// The lit icon is taken as the first TextureRect child that `IconButton` built.
		on = b.GetChildren().OfType<TextureRect>().First();
		// The greyed copy matches the button's width and the lit icon's position. It ignores the
		// mouse so clicks still reach the button.
		off = Icon(icon + "_off", b.CustomMinimumSize.X);
		off.Position = on.Position;
		off.MouseFilter = Control.MouseFilterEnum.Ignore;
		b.AddChild(off);
		Refresh();
		return b;
	}

	void IntroduceEnemy(EnemyDef def)
	{
		// `introsShown.Add` runs only when the profile has not seen the enemy, because `||`
		// short-circuits. Recording the id in `profile.Seen` stops later battles from introducing
		// it again.
		if (Progression.IsSeen(profile, "enemy:" + def.Id) || !introsShown.Add(def.Id))
		{
			return; // already in the Garden (or already introduced this battle)
		}

		profile.Seen.Add("enemy:" + def.Id);
		ShowIntroCard("New Enemy!", def.Name, def.Description, def.Id, def);
	}

	/// <summary>First-encounter card: big art on the left, text on the right. If one is
	/// already open, this one waits its turn.</summary>
	void ShowIntroCard(string kicker, string name, string description, string art,
		EnemyDef? enemy, bool picture = false)
	{
		// With a demo bot running, the card is never queued at all.
		if (demoBot is not null)
		{
			return;
		}

		// The card is queued before the check below. If a modal is already open it just waits, and
		// only the first card pauses the tree and creates the modal.
		introCards.Enqueue((kicker, name, description, art, enemy, picture));
		if (introModal is not null)
		{
			return;
		}

		holdSpot = -1;
		GetTree().Paused = true;
		introModal = Modal.Create(hudLayer, null, PanelStyle.Parchment, 720, dismissOnBackdrop: false);
		ShowNextIntroCard();
	}

	void ShowNextIntroCard()
	{
		// Old children are removed before being freed, so the previous card vanishes at once
		// instead of lingering until the end of the frame.
		var m = introModal!;
		foreach (var child in m.Content.GetChildren())
		{
			m.Content.RemoveChild(child);
			child.QueueFree();
		}

		var (kicker, name, description, art, enemy, picture) = introCards.Dequeue();
		var row = HBox(24, BoxContainer.AlignmentMode.Begin);
		var artCenter = new CenterContainer { CustomMinimumSize = new Vector2(190, 190) };
		// Enemies and `picture` cards use the 170 px Picture art. Other cards use a 150 px Icon.
		artCenter.AddChild(enemy is not null || picture ? Picture(art, 170) : Icon(art, 150));
		row.AddChild(artCenter);

		var text = VBox(8, BoxContainer.AlignmentMode.Begin);
		text.AddChild(Label(kicker, 26, Brown, HeavyFont));
		var title = Title(name);
		title.HorizontalAlignment = HorizontalAlignment.Left;
		text.AddChild(title);
		var flavor = Label(description, 24, null);
		flavor.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		flavor.CustomMinimumSize = new Vector2(440, 0);
		text.AddChild(flavor);
		// Enemy cards add the resistance row and the sage's quoted tip.
		if (enemy is not null)
		{
			text.AddChild(Encyclopedia.ResistanceRow(enemy, 40));
			var hint = HBox(10);
			hint.AddChild(SageSpeech.Bust(56));
			var tip = Label($"“{enemy.Tip}”", 22, SageSpeech.Ink, HeavyFont);
			tip.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			tip.CustomMinimumSize = new Vector2(380, 0);
			tip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			hint.AddChild(tip);
			text.AddChild(hint);
		}
		row.AddChild(text);
		m.Content.AddChild(row);

		m.OnCancel = DismissIntroCard;
		m.ButtonRow(Button("Got it!", ButtonStyle.Gold, new Vector2(240, 72), DismissIntroCard));
		App.I.Audio.Play("discover");
	}

	/// <summary>Shows the next queued card in the same modal, or closes it and resumes play.</summary>
	void DismissIntroCard()
	{
		// Example: three cards arrive together. The first shows, then two dismissals show the
		// second and third, and the third dismissal closes the modal and unpauses.
		if (introCards.Count > 0)
		{
			ShowNextIntroCard();
			return;
		}
		introModal?.Close();
		introModal = null;
		GetTree().Paused = false;
	}

	async void EndBattle(bool won)
	{
		if (ended)
		{
			return;
		}

		// `ended` is set first so a second call returns at once. Closing the radial and clearing
		// the arm mode stop further placement input.
		ended = true;
		radial.Close();
		SetArm(ArmMode.None);
		var result = sim.Result();
		// Uses the loadout's hero, falling back to the profile's selected hero when the loadout
		// has none.
		var heroId = sim.Loadout.HeroId ?? profile.SelectedHero;
		// The reward is applied and the profile saved before any await, so the result persists
		// even if the screen is left during the waits.
		var reward = Progression.ApplyBattleResult(profile, App.I.Catalog, level.Index, result, heroId, mission);
		if (won && level.Tutorial)
		{
			profile.Flags.Add("tutorial");
		}

		App.I.LastReward = reward;
		// The story is queued only for a campaign win on a level that has an interlude after it.
		if (won && mission == Mission.Campaign && App.I.Story.InterludeAfter(level.Index) is not null)
		{
			App.I.PendingStory = level.Index; // chronicle plays on arriving at the map
		}
		App.I.SaveProfile();
		// Let the villain's death animation play out before the results appear.
		if (villainDeath is not null)
		{
			await villainDeath;
		}
		// The awaits can outlive this node, so it stops here if the node was freed or removed from
		// the tree.
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
		{
			return;
		}
		App.I.Audio.Music(won ? "victory" : "defeat", 0.4f);
		// Campaign finale: skip the results screen, let the crowd cheer a moment, then roll
		// the epilogue chronicle on the world map.
		if (won && mission == Mission.Campaign && level.Index == App.I.Catalog.Levels.Count && demoBot is null)
		{
			await ToSignal(GetTree().CreateTimer(1.2, ignoreTimeScale: true), SceneTreeTimer.SignalName.Timeout);
			hud.Toast("Victory!", 2.4f);
			FlashScreen(new Color(1, 0.95f, 0.8f, 0.6f));
			await ToSignal(GetTree().CreateTimer(3.0, ignoreTimeScale: true), SceneTreeTimer.SignalName.Timeout);
			App.I.Router.Go("res://scenes/WorldMap.tscn", scene => (scene as WorldMapScreen)?.PlayChronicle(Chronicle.Beat.Title));
			return;
		}
		// This normal-path delay follows time scale, unlike the finale's timers.
		await ToSignal(GetTree().CreateTimer(1.0), SceneTreeTimer.SignalName.Timeout);
		if (won)
		{
			ShowVictory(reward, result);
		}
		else
		{
			ShowDefeat(reward, result);
		}
	}

	void ShowVictory(RewardSummary reward, BattleResult result)
	{
		var m = Modal.Create(hudLayer, mission == Mission.Campaign ? "Victory!" : Missions.Name(mission) + " Victory!",
			PanelStyle.Parchment, 640, dismissOnBackdrop: false);
		// Cancel leads to the world map, just like Continue.
		m.OnCancel = () => App.I.Router.Go("res://scenes/WorldMap.tscn");

		// Stars: a star icon per target, filled in as the tally plays out.
		var starRow = HBox(18);
		var stars = new List<TextureRect>();
		// Three holders each stack a hidden filled star over an empty one. The animation below
		// reveals the filled stars in order.
		for (int i = 0; i < 3; i++)
		{
			var holder = new Control { CustomMinimumSize = new Vector2(110, 110) };
			holder.AddChild(Icon("star_empty", 110));
			var filled = Icon("star", 110);
			filled.Visible = false;
			holder.AddChild(filled);
			stars.Add(filled);
			starRow.AddChild(holder);
		}

		m.Content.AddChild(starRow);

		// A challenge has no crown ladder or star gems; its flag opens when it is completed.
		if (mission != Mission.Campaign)
		{
			starRow.Visible = false;
			var badgeRow = HBox(16);
			var badge = Picture(mission == Mission.Onslaught ? "pin_staff_onslaught" : "pin_staff_heroic", 150);
			badgeRow.AddChild(badge);
			var text = VBox(2);
			text.AddChild(Label(reward.MissionFirstWin ? "Challenge complete!" : "Challenge won again", 30, Ink, HeavyFont));
			if (reward.MissionFirstWin)
			{
				text.AddChild(Label(mission == Mission.Heroic
					? "The Onslaught awaits on this map." : "This map's flag is now fully dressed.",
					20, Brown));
			}

			badgeRow.AddChild(text);
			m.Content.AddChild(badgeRow);
			PopIn(badge);
		}

		// Gems counter.
		var gemRow = HBox(8);
		gemRow.AddChild(Icon("gem", 44));
		var gemLabel = Label("+0", 36, Ink, HeavyFont);
		gemRow.AddChild(gemLabel);
		m.Content.AddChild(gemRow);

		// Experience bar.
		var def = App.I.Catalog.Heroes.GetValueOrDefault(reward.HeroId);
		var heroRow = HBox(12);
		if (def is not null)
		{
			heroRow.AddChild(Picture(def.Id, 64));
			var bar = new HealthBarUi { CustomMinimumSize = new Vector2(280, 18), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, Fill = Gold };
			heroRow.AddChild(bar);
			heroRow.AddChild(Label($"+{reward.HeroXp} XP", 26, Brown, HeavyFont));
			var lvl = Label(reward.HeroLevelAfter > reward.HeroLevelBefore ? $"Level {reward.HeroLevelAfter}!" : $"Lv {reward.HeroLevelAfter}", 26, Green, HeavyFont);
			heroRow.AddChild(lvl);
			bar.Set(0);
			// Animate bar after a beat (and after any victory fanfare is heard).
			int xp = profile.Hero(def.Id).Xp;
			int lo = Progression.XpForLevel(reward.HeroLevelAfter);
			int hi = Progression.XpForLevel(Math.Min(Rules.HeroMaxLevel, reward.HeroLevelAfter + 1));
			float target = hi > lo ? (xp - lo) / (float)(hi - lo) : 1f;
			var tw = bar.CreateTween();
			// Process mode lets the bar animate even if the tree is paused. It waits 1.8 s, then
			// fills over 0.8 s.
			tw.SetPauseMode(Tween.TweenPauseMode.Process);
			tw.TweenInterval(1.8f);
			tw.TweenMethod(Callable.From<float>(bar.Set), 0f, target, 0.8);
		}
		m.Content.AddChild(heroRow);
		m.Content.AddChild(BattleStats(result));

		// New unlocks / discoveries.
		var extras = HBox(18);
		foreach (var h in reward.HeroesUnlocked)
		{
			extras.AddChild(Discovery(h, App.I.Catalog.Heroes[h].Name + " joins you!", Green));
		}

		// At most three enemy entries are shown. The "enemy:" prefix is stripped, and ids not in
		// the catalog are skipped.
		foreach (var e in reward.NewEncyclopediaEntries.Where(e => e.StartsWith("enemy:")).Take(3))
		{
			var id = e["enemy:".Length..];
			if (App.I.Catalog.Enemies.TryGetValue(id, out var ed))
			{
				extras.AddChild(Discovery(id, "New foe: " + ed.Name, Brown));
			}
		}

		if (extras.GetChildCount() > 0)
		{
			m.Content.AddChild(extras);
		}

		if (reward.NewUpgradePoints > 0)
		{
			var pt = HBox(6);
			pt.AddChild(Icon("star", 30));
			// The label says "point" only for exactly 1 and "points" otherwise.
			pt.AddChild(Label($"{reward.NewUpgradePoints} new upgrade {(reward.NewUpgradePoints == 1 ? "point" : "points")}", 22, Brown, HeavyFont));
			m.Content.AddChild(pt);
		}

		var cont = Button("Continue", ButtonStyle.Gold, new Vector2(260, 76), () => App.I.Router.Go("res://scenes/WorldMap.tscn"));
		var replay = Button("Replay", ButtonStyle.Stone, new Vector2(200, 76), () => App.I.Router.Go("res://scenes/Battle.tscn"));
		m.ButtonRow(replay, cont);

		// Count-up & stars animation
		var anim = m.CreateTween();
		anim.SetPauseMode(Tween.TweenPauseMode.Process);
		anim.TweenInterval(0.45);
		for (int i = 0; i < (mission == Mission.Campaign ? reward.Stars : 0); i++)
		{
			var star = stars[i];
			anim.TweenCallback(Callable.From(() =>
			{
				star.Visible = true;
				// Centering the pivot makes the 2.4x to 1x shrink pop from the middle, and the
				// Back ease overshoots slightly.
				star.PivotOffset = star.Size / 2;
				star.Scale = Vector2.One * 2.4f;
				var tw = star.CreateTween();
				tw.SetPauseMode(Tween.TweenPauseMode.Process);
				tw.TweenProperty(star, "scale", Vector2.One, 0.3).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
				App.I.Audio.Play("star");
			}));
			anim.TweenInterval(0.4);
		}

		anim.TweenMethod(Callable.From<int>(n => gemLabel.Text = $"+{n}"), 0, reward.Gems, 0.6);
		// The gem sound plays only when some gems were earned, after the count-up ends.
		if (reward.Gems > 0)
		{
			anim.TweenCallback(Callable.From(() => App.I.Audio.Play("gem")));
		}
	}
}
