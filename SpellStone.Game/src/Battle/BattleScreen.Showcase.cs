/*
 * Builds the battle's defeat modal and end-of-battle widgets, runs a screenshot showcase, and
 * stages the villain's presentation. The showcase puts the sim in sandbox mode, builds and
 * upgrades every spot, then keeps a crowd of enemies alive: StartShowcase runs once and
 * UpdateShowcase runs each frame. For the villain, the fields villainId, entrancePending,
 * cinematic, bossBar and bossHp are shared. VillainArrives sets entrancePending, UpdateBossBar
 * starts PlayEntrance once the villain is well on screen, and PlayEntrance clears cinematic so the
 * bar can fade in. OnSummoned and OnHexed turn sim events into effects and speech.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

using SpellStone.Sim.Battle;
using SpellStone.Sim.Data;
using SpellStone.Game.Story;
using SpellStone.Game.Ui;

namespace SpellStone.Game.Battle;

/// <summary>The battle: map plus presentation over the deterministic sim.
/// Sim logic is in SpellStone.Sim.Battle; this is rendering and input.</summary>
public partial class BattleScreen : Node2D, IBackHandler
{
	void ShowDefeat(Meta.RewardSummary reward, BattleResult result)
	{
		var modal = Modal.Create(hudLayer, "Defeat", PanelStyle.Parchment, 640, closeButton: false);
		modal.OnCancel = () => App.I.Router.Go("res://scenes/WorldMap.tscn");
		// The wave shown is the one after the last cleared, capped at the wave count: 2 of 5
		// cleared reads "wave 3 of 5", and 5 of 5 reads "wave 5 of 5" rather than 6.
		modal.Content.AddChild(UiKit.Label(string.Format("The defences fell on wave {0} of {1}.", Math.Min(result.WavesCleared + 1, level.Waves.Count), level.Waves.Count),
			24, null, null, 0, null, HorizontalAlignment.Center));

		// The enemy that cost the most lives, with a tip on how to counter it
		if (result.LivesLostTo.OrderByDescending(kv => kv.Value).FirstOrDefault() is { Key: { } who } top && App.I.Catalog.Enemies.TryGetValue(who, out var foe))
		{
			// Reached only when LivesLostTo has entries and the top key is in the catalog; an
			// empty map yields a default pair with a null key, which fails the pattern and skips
			// the card.
			var foeCard = UiKit.Panel(PanelStyle.Dark);
			foeCard.MouseFilter = Control.MouseFilterEnum.Ignore;
			var foeRow = UiKit.HBox(16);
			foeRow.AddChild(UiKit.Picture(foe.Id, 96));
			var texts = UiKit.VBox(2);
			texts.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			// The singular "life" is used only when exactly one life was lost.
			texts.AddChild(UiKit.Label(string.Format(top.Value == 1 ? "{0} cost you {1} life" : "{0} cost you {1} lives", foe.Name, top.Value), 24, UiKit.Gold, UiKit.HeavyFont, 0, null, HorizontalAlignment.Left));
			var tip = UiKit.Label(DefeatTip(foe), 21, UiKit.Cream, UiKit.BodyFont, 0, null, HorizontalAlignment.Left);
			tip.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			// The fixed minimum width gives the word-wrapping tip a line length to wrap at.
			tip.CustomMinimumSize = new Vector2(460, 0);
			texts.AddChild(tip);
			foeRow.AddChild(texts);
			foeCard.AddChild(foeRow);
			modal.Content.AddChild(foeCard);
		}
		// The XP line appears only when the hero actually earned XP.
		if (reward.HeroXp > 0)
			modal.Content.AddChild(UiKit.Label(string.Format("Your hero still gained {0} XP.", reward.HeroXp), 22, UiKit.Brown, null, 0, null, HorizontalAlignment.Center));
		// Upgrades reset for free, so guide the player into the upgrades room
		if (Meta.Progression.UpgradePointsSpent(profile, App.I.Catalog) > 0)
		{
			var tip = UiKit.Label("Upgrades can be reset for free in the Upgrades room: try putting your points into the towers this map needs.", 20, UiKit.Brown, null, 0, null, HorizontalAlignment.Center);
			tip.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			tip.CustomMinimumSize = new Vector2(560, 0);
			modal.Content.AddChild(tip);
		}
		// Retry reloads the battle scene; World Map goes to the same scene as cancelling the
		// modal.
		modal.ButtonRow(UiKit.Button("World Map", ButtonStyle.Stone, new Vector2(220, 76), () => App.I.Router.Go("res://scenes/WorldMap.tscn"), 30, "click"),
			UiKit.Button("Retry", ButtonStyle.Gold, new Vector2(220, 76), () => App.I.Router.Go("res://scenes/Battle.tscn"), 30, "click"));
	}

	/// <summary>
	/// A leading "Tip:" is cut and the rest trimmed, so "Tip: slow it" becomes "slow it". Boss
	/// advice takes priority over flying advice, and each is followed by the tip. The generic
	/// fallback is used only for a foe that is neither boss nor flyer and has an empty tip.
	/// </summary>
	static string DefeatTip(EnemyDef foe)
	{
		var tip = foe.Tip.StartsWith("Tip:") ? foe.Tip[4..].Trim() : foe.Tip;
		if (foe.Boss)
			return "Bosses cost many lives if they slip through. Hold them with troops or your hero, and save your powers for them." + " " + tip;
		if (foe.Flying)
			return "It flies over soldiers and catapults: only Archers, Skirmishers, Storm Spires and some heroes can hit it." + " " + tip;
		return tip.Length > 0 ? tip : "Try different towers to counter its resistances.";
	}

	Control BattleStats(BattleResult result)
	{
		// The local Stat closure appends each icon, value and caption column straight into this
		// row, so the four stats appear in call order.
		var row = UiKit.HBox(28, BoxContainer.AlignmentMode.Center);

		void Stat(string icon, string value, string caption)
		{
			var col = UiKit.VBox(0, BoxContainer.AlignmentMode.Center);
			var line = UiKit.HBox(6, BoxContainer.AlignmentMode.Center);
			line.AddChild(UiKit.Icon(icon, 32));
			line.AddChild(UiKit.Label(value, 26, UiKit.Ink, UiKit.HeavyFont, 0, null, HorizontalAlignment.Left));
			col.AddChild(line);
			col.AddChild(UiKit.Label(caption, 17, UiKit.Brown, UiKit.BodyFont, 0, null, HorizontalAlignment.Center));
			row.AddChild(col);
		}

		Stat("skull", UiKit.Thousands(result.Kills), "foes slain");
		Stat("heart", result.LivesLeft + "/" + level.Lives, "lives kept");
		Stat("coin", UiKit.Thousands(result.GoldEarned), "gold earned");
		var time = TimeSpan.FromSeconds(result.Seconds);
		// Minutes come from truncating TotalMinutes, so 125 seconds shows "2:05" and runs past an
		// hour keep counting minutes, such as "61:40".
		Stat("speed", string.Format("{0}:{1:00}", (int)time.TotalMinutes, time.Seconds), "battle time");
		return row;
	}

	static Control Discovery(string art, string text, Color color)
	{
		var c = UiKit.VBox(0, BoxContainer.AlignmentMode.Center);
		var pic = UiKit.Picture(art, 64);
		pic.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
		c.AddChild(pic);
		c.AddChild(UiKit.Label(text, 18, color, UiKit.HeavyFont, 0, null, HorizontalAlignment.Center));
		// The column is animated in with UiKit.PopIn before it is returned to the caller.
		UiKit.PopIn(c, 1.2f, 0.45f);
		return c;
	}

	/// <summary>
	/// A null stomper skips only the animation; shake, effects, vibration and sound still play.
	/// </summary>
	void Stomp(CharacterView stomper, Vector2 pos, float radius)
	{
		stomper?.PlayMove("stomp");
		cam.Shake(0.5f);
		// The fissure scales with the radius but is capped: radius 100 gives 45, radius 200 gives
		// 65.
		Fx.KitEffect(flat, "fx_fissure", pos, MathF.Min(radius * 0.45f, 65), 0.8f, 0);
		App.I.Vibrate(30);
		Fx.Explosion(fx, pos, radius, DamageType.Blast);
		App.I.Audio.Play("heavy_punch", -6f, 0.06f, 0.18f, 2);
	}

	// Screenshot mode: a level chosen via dev.map shows off the art - all content, everything upgraded
	static bool Showcase => App.I.Dev.Map > 0;

	/// <summary>
	/// Gold is set to a million before building so no build or upgrade fails for cost, and again
	/// afterwards to refill it.
	/// </summary>
	void StartShowcase()
	{
		sim.Sandbox = true;
		sim.SandboxGold(1_000_000);
		// The finale is the level whose Index equals the catalog's level count; it gets fully
		// upgraded towers and the villain.
		bool finale = level.Index == App.I.Catalog.Levels.Count;
		var towers = App.I.Catalog.TowerList;
		for (int spot = 0; spot < sim.Spots.Length; spot++)
		{
			// Towers cycle through the list by spot, so with 4 towers spots 0 to 7 get towers
			// 0,1,2,3,0,1,2,3.
			var def = towers[spot % towers.Count];
			if (!sim.Build(spot, def.Id)) continue;
			// Outside the finale the spot's lap (spot / count) shifts the tier, so repeats of a
			// tower differ. With 4 towers of 3 tiers, spot 2 gets 2 upgrades and spot 5 gets
			// (5+1)%3 = 0. A spot that fails to build gets no upgrades.
			int upgrades = finale ? def.Tiers.Count - 1 : (spot + spot / towers.Count) % def.Tiers.Count;
			for (int k = 0; k < upgrades; k++) sim.Upgrade(spot);
		}
		sim.SandboxGold(1_000_000);
		// The villain demo takes over here, so the enemy pool and crowd are never set up on that
		// path.
		if (VillainDemo)
		{
			StartVillainDemo();
			return;
		}
		// The villain only joins the crowd on the final map
		showcaseEnemies = App.I.Catalog.EnemyList.Where(e => !e.Villain || finale).Select(e => e.Id).ToList();
		// The starting crowd is spread along the paths: with a crowd of 10, k=0 starts at 0.08 of
		// the path and k=9 at 0.8.
		for (int k = 0; k < ShowcaseCrowd; k++)
			ShowcaseSpawn(0.08f + 0.8f * k / ShowcaseCrowd);
	}

	void UpdateShowcase(float dt)
	{
		if (!Showcase) return;
		showcaseTimer -= dt;
		// While the crowd is full the timer keeps counting below zero, so a spawn happens on the
		// first frame a slot opens.
		if (showcaseTimer > 0 || sim.Enemies.Count(e => e.Alive) >= ShowcaseCrowd) return;
		// After that one enemy joins at the path start every 0.35 seconds, and gold is refilled
		// each time.
		showcaseTimer = 0.35f;
		ShowcaseSpawn(0f);
		sim.SandboxGold(1_000_000);
	}

	/// <summary>Adds the next foe from the pool, part way along a path suited to it.</summary>
	void ShowcaseSpawn(float along)
	{
		// An empty pool means nothing to spawn, which also avoids a modulo by zero below.
		if (showcaseEnemies.Count == 0) return;
		// showcaseNext advances after picking the enemy, so the path choice below uses the
		// incremented value.
		var def = App.I.Catalog.Enemies[showcaseEnemies[showcaseNext++ % showcaseEnemies.Count]];
		var paths = Enumerable.Range(0, sim.Paths.Length).Where(p => level.Paths[p].Flying == def.Flying).ToList();
		// When no path matches the foe's flying flag, any path is used instead.
		if (paths.Count == 0) paths = Enumerable.Range(0, sim.Paths.Length).ToList();
		int path = paths[showcaseNext % paths.Count];
		sim.SandboxSpawn(def.Id, path, sim.Paths[path].Length * along);
	}

	/// <summary>The screenshot profile: every enemy seen, powerup intros and the tutorial done.</summary>
	static void PrepareShowcaseProfile(Meta.Profile p)
	{
		// These use the same "enemy:" key that VillainArrives adds, so every enemy counts as
		// already seen.
		foreach (var e in App.I.Catalog.EnemyList) p.Seen.Add("enemy:" + e.Id);
		foreach (var id in App.I.Catalog.Powerups.Keys) p.Flags.Add("intro:powerup:" + id);
		p.Flags.Add("tutorial");
	}
	/// <summary>This level's master villain, if it has one.</summary>
	bool VillainLevel => level.Waves.Any(w => w.SpawnsFor(profile.Difficulty).Any(s => App.I.Catalog.Enemies.TryGetValue(s.Enemy, out var d) && d.Villain));

	/// <summary>The briefing intro, then the villain steps in when the fight truly starts.</summary>
	void VillainIntro(SageSpeech briefing)
	{
		// No intro with a demo bot running. With a briefing, the speech waits for the briefing to
		// leave the tree plus 0.6 seconds, and only if this screen is still in the tree.
		if (!VillainLevel || demoBot != null) return;
		if (briefing != null)
			briefing.TreeExited += () => { if (IsInsideTree()) { var wait = CreateTween(); wait.TweenInterval(0.6f); wait.TweenCallback(Callable.From(() => VillainSpeech.Show(hudLayer, App.I.Story.BattleIntro, 4f))); } };
		else
		{
			var wait = CreateTween();
			wait.TweenInterval(2.4f);
			wait.TweenCallback(Callable.From(() => VillainSpeech.Show(hudLayer, App.I.Story.BattleIntro, 4f)));
		}
	}

	/// <summary>Their first on-screen battle beat: banner, bar, the cinematic once they're actually in play.</summary>
	bool VillainArrives(Enemy e)
	{
		// Returns true for every villain and false for anything else. In showcase mode it returns
		// before villainId is set, so no boss bar or entrance is built.
		if (!e.Def.Villain) return false;
		// Showcase mode: no lore beats, just play on
		if (Showcase) return true;
		villainId = e.Id;
		profile.Seen.Add("enemy:" + e.Def.Id);
		introsShown.Add(e.Def.Id);
		App.I.Audio.Music("battle_07", 0.8f, true);
		BuildBossBar(e);
		// The demo skips the entrance unless it is following the hero
		if (demoBot != null && !followHero) return true;
		// UpdateBossBar consumes this flag once the villain is far enough into the map.
		entrancePending = true;
		return true;
	}

	/// <summary>
	/// Timeline: letterbox bars slide in over 0.5 s while the camera zooms for 1.1 s. Then the
	/// blast and a title slam play, and 2 s later everything fades out and the camera returns. The
	/// Stop mouse filter on the layer blocks input to the HUD beneath for the whole sequence.
	/// </summary>
	async void PlayEntrance(Enemy e)
	{
		cinematic = true;
		radial.Close();
		SetArm(ArmMode.None, "");
		var story = App.I.Story;
		var view = GetViewportRect().Size;

		// Stage on a dedicated layer, above the HUD, so their banner shows through the letterbox
		var layer = new Control { MouseFilter = Control.MouseFilterEnum.Stop, Theme = UiKit.Theme };
		layer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		hudLayer.AddChild(layer);
		var tint = new ColorRect { Color = new Color(0.35f, 0.03f, 0.01f, 0f), MouseFilter = Control.MouseFilterEnum.Ignore };
		tint.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		layer.AddChild(tint);
		float barH = view.Y * 0.13f;
		// The bars start just off screen, each 13% of the view height, and slide in to form the
		// letterbox.
		var top = new ColorRect { Color = Colors.Black, Size = new Vector2(view.X, barH), Position = new Vector2(0, -barH) };
		var bottom = new ColorRect { Color = Colors.Black, Size = new Vector2(view.X, barH), Position = new Vector2(0, view.Y) };
		layer.AddChild(top);
		layer.AddChild(bottom);
		var name = UiKit.Title(story.VillainName.ToUpperInvariant(), 96, new Color("ffb347"));
		var title = UiKit.Title(story.VillainTitle.ToUpperInvariant(), 46, Smoulder.EmberPale);
		var col = UiKit.VBox(-10, BoxContainer.AlignmentMode.Center);
		col.AddChild(name);
		col.AddChild(title);
		col.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		col.Modulate = Colors.Transparent;
		layer.AddChild(col);

		var intro = layer.CreateTween();
		intro.SetParallel(true);
		intro.TweenProperty(top, "position:y", 0f, 0.5f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
		intro.TweenProperty(bottom, "position:y", view.Y - barH, 0.5f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
		intro.TweenProperty(tint, "color:a", 0.38f, 0.8f);

		// The camera is saved before zooming so it can return there at the end.
		var (returnTo, returnZoom) = (cam.Position, cam.ZoomLevel);
		cam.ZoomTo(SimExt.V(e.Pos) + new Vector2(0, -110), cam.MinZoom * 1.9f, 1.1f);
		App.I.Audio.Play("horn");
		await ToSignal(GetTree().CreateTimer(1.1f), SceneTreeTimer.SignalName.Timeout);
		App.I.Audio.Play("cataclysm", -2f);
		cam.Shake(1.1f);
		FlashScreen(new Color(1f, 0.55f, 0.2f, 0.55f));
		if (enemyViews.TryGetValue(e.Id, out var view2)) view2.Flash();
		Fx.Explosion(fx, SimExt.V(e.Pos), 220, DamageType.Fire);
		Fx.Burst(fx, SimExt.V(e.Pos) + new Vector2(0, -80), new Color(1, 0.55f, 0.15f), 40, 420, "spark", 0.9f, 1.2f, gravity: -120f);
		// Pivoting at the view centre makes the 2.2x title shrink toward the middle of the screen;
		// the Back easing overshoots slightly.
		col.PivotOffset = view / 2;
		col.Scale = Vector2.One * 2.2f;
		var slam = layer.CreateTween().SetParallel(true);
		slam.TweenProperty(col, "modulate:a", 1f, 0.18f);
		slam.TweenProperty(col, "scale", Vector2.One, 0.32f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);

		await ToSignal(GetTree().CreateTimer(2.0f), SceneTreeTimer.SignalName.Timeout);
		var fade = layer.CreateTween().SetParallel(true);
		fade.TweenProperty(col, "modulate:a", 0f, 0.4f);
		fade.TweenProperty(top, "position:y", -barH, 0.5f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
		fade.TweenProperty(bottom, "position:y", view.Y, 0.5f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
		fade.TweenProperty(tint, "color:a", 0f, 0.5f);
		// Chain makes the layer free itself only after all the parallel fades finish.
		fade.Chain().TweenCallback(Callable.From(layer.QueueFree));
		cam.ZoomTo(returnTo, returnZoom, 0.9f);
		cinematic = false;
		if (bossBar != null) UiKit.PopIn(bossBar, 0f, 0.45f);
		VillainSpeech.Show(hudLayer, story.BattleEntrance, 3.6f);
	}

	/// <summary>
	/// Any previous bar is freed first. The bar starts transparent, except during a demo, and
	/// UpdateBossBar fades it in once no cinematic is pending.
	/// </summary>
	void BuildBossBar(Enemy e)
	{
		bossBar?.QueueFree();
		var bar = UiKit.VBox(2, BoxContainer.AlignmentMode.Center);
		bar.MouseFilter = Control.MouseFilterEnum.Ignore;
		bar.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterTop);
		bar.OffsetLeft = -270; bar.OffsetRight = 270; bar.OffsetTop = 10;
		var name = UiKit.HudLabel(App.I.Story.VillainFullName, 26, new Color("ffb347"));
		name.HorizontalAlignment = HorizontalAlignment.Center;
		bar.AddChild(name);
		var back = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		back.AddThemeStyleboxOverride("panel", UiKit.Flat(new Color(0.1f, 0.03f, 0.03f, 0.92f), Smoulder.Ember, 3, 12));
		var hp = new HealthBarUi { CustomMinimumSize = new Vector2(520, 22), Fill = new Color("ff6a1e"), MouseFilter = Control.MouseFilterEnum.Ignore };
		// Notches mark the health thresholds where the villain summons
		int phases = e.Def.PhaseSummons.Count;
		for (int k = 1; k <= phases; k++)
		{
			var notch = new ColorRect { Color = new Color(1f, 0.9f, 0.6f, 0.85f), Size = new Vector2(3, 22), MouseFilter = Control.MouseFilterEnum.Ignore };
			// Notches split the 520 px bar evenly from the right: with 2 phases they sit near 347
			// and 173; the -1 centres each 3 px notch.
			notch.Position = new Vector2(520 * (1f - k / (phases + 1f)) - 1, 0);
			hp.AddChild(notch);
		}
		bossHpText = UiKit.HudLabel("", 18);
		bossHpText.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		bossHpText.HorizontalAlignment = HorizontalAlignment.Center;
		bossHpText.VerticalAlignment = VerticalAlignment.Center;
		hp.AddChild(bossHpText);
		back.AddChild(hp);
		bar.AddChild(back);
		hud.AddChild(bar);
		bossBar = bar;
		bossHp = hp;
		bar.Modulate = demoBot != null ? Colors.White : Colors.Transparent;
	}

	void UpdateBossBar()
	{
		if (bossBar == null || bossHp == null) return;
		var v = villainId >= 0 ? EnemyById(villainId) : null;
		if (v == null || !v.Alive) return;
		// The entrance waits until the villain is inside the canvas shrunk by 120 px on every
		// side.
		if (entrancePending && new Rect2(Vector2.Zero, LevelArt.CanvasSize).Grow(-120).HasPoint(SimExt.V(v.Pos)))
		{
			entrancePending = false;
			PlayEntrance(v);
		}
		if (!cinematic && !entrancePending && bossBar.Modulate.A < 1f)
		{
			// Alpha rises 0.05 per call, so a full fade-in takes 20 updates.
			bossBar.Modulate = bossBar.Modulate with { A = Mathf.Min(1f, bossBar.Modulate.A + 0.05f) };
		}
		bossHp.Set(v.Hp / v.MaxHp);
		// Current HP is rounded up, so a villain at 0.3 HP still shows 1 rather than 0.
		bossHpText.Text = UiKit.Thousands((int)Mathf.Ceil(v.Hp)) + " / " + UiKit.Thousands((int)v.MaxHp);
	}

	void OnSummoned(BattleEvent ev, Vector2 pos)
	{
		var enemy = EnemyById(ev.Id);
		Vector2 at = pos + new Vector2(0, -20);
		// ev.Flag selects the larger phase summon, with bigger blasts and more particles than an
		// ordinary summon.
		Fx.Explosion(fx, at, ev.Flag ? 200 : 110, DamageType.Fire);
		Fx.Burst(fx, at, new Color(0.25f, 0.08f, 0.06f, 0.9f), ev.Flag ? 30 : 14, 200, "smoke", 1.1f, 0.9f, gravity: -80f);
		Fx.Burst(fx, at + new Vector2(0, -30), new Color(1f, 0.5f, 0.15f), ev.Flag ? 34 : 14, 300, "spark", 0.7f, 0.7f, gravity: -100f);
		if (enemyViews.TryGetValue(ev.Id, out var view))
		{
			view.Special();
			view.PlayMove("stomp");
		}
		// Ordinary summons end with a quieter sound; only phase summons shake, flash and speak.
		if (!ev.Flag)
		{
			App.I.Audio.Play("summon", -6f);
			return;
		}
		cam.Shake(0.7f);
		FlashScreen(new Color(0.9f, 0.25f, 0.05f, 0.35f));
		App.I.Audio.Play("cataclysm", -6f);
		var phases = App.I.Story.BattlePhases;
		if (enemy != null && phases.Count > 0)
			VillainSpeech.Show(hudLayer, phases[Math.Clamp(enemy.Phase - 1, 0, phases.Count - 1)], 3f);
	}

	void OnHexed(BattleEvent ev)
	{
		// The demo king has its own view; other casters are looked up by id and may be null.
		var caster = ev.Id == DemoKingId ? demoKing : enemyViews.GetValueOrDefault(ev.Id);
		HexBeam(caster, new Vector2(ev.X, ev.Y), new Vector2(ev.X2, ev.Y2), vaporize: false);
		App.I.Audio.Play("freeze", -6f);
		// The radial menu is refreshed for ev.Id2 after the hex beam is drawn.
		RefreshRadial(ev.Id2);
	}
}
