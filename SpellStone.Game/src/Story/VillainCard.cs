using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using SpellStone.Game.Ui;

namespace SpellStone.Game.Story;

/// <summary>
/// The villain's monologue. Full-screen. The portrait stands at the left, and
/// a glow pulses behind it.
/// </summary>
public partial class VillainCard : Control, IBackHandler
{
	StoryData.Interlude interlude;
	Action onClosed;
	Button cont;
	Label sig;
	readonly List<Label> lineLabels = new();
	Control figure;
	TextureRect glow;
	float clock;
	bool closing, entrancePlayed;
	AudioStreamPlayer entranceCue;
	bool preview;
	Color figureTint = Colors.White;
	Control eyes;
	Tween reveal;

	public static VillainCard Show(Node parent, StoryData.Interlude interlude, Action onClosed = null, bool preview = false)
	{
		VillainCard view = new() { interlude = interlude, onClosed = onClosed, preview = preview,
			Name = "VillainCard", ProcessMode = Node.ProcessModeEnum.Always };
		view.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		if (preview) view.OffsetTop = 112f;
		view.Theme = UiKit.Theme;
		view.AddToGroup("modal");
		parent.AddChild(view);
		view.Build();
		return view;
	}

	void Build()
	{
		StoryData story = App.I.Story;
		Vector2 size = GetViewportRect().Size;
		// Preview mode pushes the view down by the same 112 px as the OffsetTop in Show, so the
		// layout uses the reduced height.
		if (preview) size.Y -= 112f;
		MouseFilter = MouseFilterEnum.Stop;

		AddChild(Smoulder.Backdrop(0.97f));
		// floor
		CpuParticles2D embers = Smoulder.Embers(size.X, 70);
		embers.Position = new Vector2(size.X / 2f, size.Y + 10f);
		AddChild(embers);

		float figH = size.Y * 0.86f;
		if (interlude.Speaker == "???")
		{
			// A stranger: a shadow in the dark, not a painting. The body is one
			// flat silhouette - a single figure tints black, and only the eyes
			// (added below) read as a person.
			figureTint = new Color(0.10f, 0.06f, 0.07f);
		}
		glow = Smoulder.Glow(new Color(1f, .42f, .10f, .55f), figH * 1.1f);
		glow.Position = new Vector2(size.X * 0.23f - figH * 0.55f, size.Y * 0.52f - figH * 0.55f);
		AddChild(glow);

		figure = new Control { MouseFilter = MouseFilterEnum.Ignore };
		TextureRect art = UiKit.Picture("ashking_portrait", figH);
		figure.AddChild(art);
		figure.Size = art.CustomMinimumSize;
		figure.Position = new Vector2(size.X * 0.23f - art.CustomMinimumSize.X / 2f, size.Y - figH + 10f);
		AddChild(figure);

		if (interlude.Speaker == "???")
		{
			float s = figH / 270f; // the eyes sit at a fixed point on the mask
			eyes = new Control { MouseFilter = MouseFilterEnum.Ignore, Modulate = Colors.Transparent };
			foreach (float x in new[] { 0.455f, 0.55f })
			{
				TextureRect halo = Smoulder.Glow(new Color(1f, 0.62f, 0.2f, 1f), 30 * s);
				halo.Position = new Vector2(x * art.CustomMinimumSize.X - 15 * s, figH * 0.27f - 15 * s);
				halo.Scale = new Vector2(1f, 0.55f);
				eyes.AddChild(halo);
				TextureRect core = Smoulder.Glow(new Color(1f, 0.95f, 0.75f, 1f), 12 * s);
				core.Position = new Vector2(x * art.CustomMinimumSize.X - 6 * s, figH * 0.27f - 6 * s);
				core.Scale = new Vector2(1f, 0.5f);
				eyes.AddChild(core);
			}
			AddChild(eyes);
			// they open a beat after the cuts, once the reveal is half done
			Tween eyesOpen = eyes.CreateTween();
			eyesOpen.TweenInterval(1.6f);
			eyesOpen.TweenProperty(eyes, "modulate:a", 1f, 0.8f);
		}

		Container col = SafeArea.Container(GetViewport(), 14);
		col.MouseFilter = MouseFilterEnum.Ignore;
		AddChild(col);
		Control spacer = new () { MouseFilter = MouseFilterEnum.Ignore }; // figure stands on the left
		col.AddChild(spacer);
		VBoxContainer text = UiKit.VBox(14);
		text.MouseFilter = MouseFilterEnum.Ignore;
		text.AnchorLeft = 0.42f;     // text column on the right half
		text.AnchorRight = 1f;
		text.AnchorBottom = 1f;
		text.AnchorTop = 0f;
		text.Alignment = BoxContainer.AlignmentMode.Center;
		spacer.AddChild(text);

		text.AddChild(UiKit.Label(interlude.Speaker == "???" ? "A VOICE IN THE DARK" : story.VillainName.ToUpperInvariant() + " SPEAKS", 22, Smoulder.Ember));
		Label title = UiKit.Title(interlude.Title, 50, null);
		title.HorizontalAlignment = HorizontalAlignment.Left;
		title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		text.AddChild(title);
		Label narration = UiKit.Label(interlude.Narration, 25, new Color(.93f, .85f, .75f), font: UiKit.BodyFont);
		narration.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		text.AddChild(narration);

		// the monologue, line by line
		ColorRect rule = new () { Color = Smoulder.Ember with { A = .6f }, CustomMinimumSize = new Vector2(0, 3),
			SizeFlagsHorizontal = SizeFlags.ExpandFill };
		text.AddChild(rule);

		foreach (string line in interlude.Lines)
		{
		Label l = UiKit.Label("“" + line + "”", 30, Smoulder.EmberPale, outline: 6, outlineColor: new Color(.15f, .03f, .02f));
		l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		l.VisibleRatio = 0f; // revealed by the tween
		text.AddChild(l);
		lineLabels.Add(l);
		}
		// The dash signs every monologue; the full name stands in when Speaker is null.
		sig = UiKit.Label("— " + (interlude.Speaker ?? story.VillainFullName), 24, new Color(.85f, .6f, .45f),
			align: HorizontalAlignment.Right);
		sig.Modulate = Colors.Transparent;
		text.AddChild(sig);

		HBoxContainer buttons = UiKit.HBox(0, BoxContainer.AlignmentMode.End);
		cont = UiKit.Button("Continue", ButtonStyle.Red, new Vector2(240, 72), Close);
		cont.Visible = !preview; // replays can't move the plan on
		cont.Modulate = Colors.Transparent;
		cont.Disabled = true;
		buttons.AddChild(cont);
		text.AddChild(buttons);

		// staged entrance: the screen darkens, the figure takes shape, the lines
		// come one at a time, then the button. Held in a tween so a tap can
		// finish it.
		Modulate = Colors.Transparent;
		Tween seq = CreateTween();
		// With pause mode Process, the entrance keeps running while the tree is paused, to match
		// the view's ProcessMode of Always.
		seq.SetPauseMode(Tween.TweenPauseMode.Process);
		seq.TweenProperty(this, "modulate:a", 1f, 0.6f);
		figure.Modulate = new Color(0, 0, 0, 0);
		// The figure starts 60 px left and 40 px low. The tween below moves it back by the same
		// offset to its laid-out spot.
		figure.Position += new Vector2(-60f, 40f);
		seq.TweenCallback(Callable.From(PlayEntrance));
		// Parallel and chained to the callback, so the fade-in, slide and cue all start once the
		// backdrop is fully opaque.
		seq.Parallel().TweenProperty(figure, "modulate", figureTint, 1.4f).SetDelay(0.2f);
		seq.Parallel().TweenProperty(figure, "position", figure.Position + new Vector2(60f, -40f), 1.6f)
			.SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out).SetDelay(0.2f);
		foreach (Label l in lineLabels)
		{
			seq.TweenInterval(0.35f);
			// An empty line still gets a nonzero duration. A 40-character line takes 40 × 0.028 =
			// 1.12 s.
			int chars = Math.Max(1, l.Text.Length);
			seq.TweenProperty(l, "visible_ratio", 1f, chars * 0.028f);
		}
		seq.TweenProperty(sig, "modulate:a", 1f, 0.4f);
		// The button stays disabled until the whole sequence has reached this point, so an early
		// click on the invisible button does nothing.
		seq.TweenCallback(Callable.From(() => cont.Disabled = false));
		seq.TweenProperty(cont, "modulate:a", 1f, 0.3f);
		reveal = seq;
	}

	/// <summary>The staged monologue entrance cue (plays once).</summary>
	void PlayEntrance()
	{
		// Hurry calls this as well, so the guard keeps the cue to one play. Once closing has
		// begun, no cue starts under the fade-out.
		if (entrancePlayed || closing) return;
		entrancePlayed = true;
		// The cue alternates by this interlude's position: the count of interludes placed before
		// it. With two earlier interludes the index is 2, which is even, so the first cue plays.
		int index = App.I.Story.Interludes.Count(i => i.After < interlude.After);
		entranceCue = App.I.Audio.PlaySceneCue(this, index % 2 == 0 ? "malgrim_biodynamic" : "malgrim_mystery");
	}

	/// <summary>
	/// Only a press of a button that is still mid-reveal is consumed. Clicks after the reveal reach
	/// the Continue button as usual.
	/// </summary>
	public override void _GuiInput(InputEvent e) { if (e is InputEventMouseButton m && m.Pressed && Hurry()) AcceptEvent(); }
	public override void _UnhandledKeyInput(InputEvent e)
	{
		if (e.IsActionPressed("ui_accept") && Hurry()) GetViewport().SetInputAsHandled();
	}

	bool Hurry()
	{
		// This returns false once the reveal has finished or been skipped, so a later tap or
		// accept goes on to other handlers instead of being swallowed.
		if (reveal == null || !reveal.IsRunning()) return false;
		// A skip can land before the tween reaches its callback, and the cue still has to play
		// once.
		PlayEntrance();
		reveal.Kill();
		reveal = null;
		foreach (Label l in lineLabels) l.VisibleRatio = 1f;
		sig.Modulate = cont.Modulate = Colors.White;
		// A skip sets the final tint directly, so the "???" silhouette stays black instead of
		// snapping to white.
		figure.Modulate = figureTint;
		Modulate = Colors.White;
		cont.Disabled = false;
		return true;
	}

	public override void _Process(double delta)
	{
		clock += (float)delta;
		glow.Scale = Vector2.One * (1f + .05f * MathF.Sin(clock * 1.7f));
		glow.Modulate = new Color(1, 1, 1, 0.8f + 0.2f * MathF.Sin(clock * 2.3f));
		if (figure.GetChildCount() > 0)
			((Control)figure.GetChild(0)).Position = new Vector2(0, 4f * MathF.Sin(clock * 1.2f)); // breathing
		if (eyes != null && figure.GetChildCount() > 0)
		{
			// The eyes are not children of the figure, so they copy the figure's position plus the
			// art's breathing offset each frame to stay on the face.
			eyes.Position = figure.Position + ((Control)figure.GetChild(0)).Position;
			foreach (Node n in eyes.GetChildren())
				((CanvasItem)n).SelfModulate = new Color(1, 1, 1, 0.78f + 0.22f * MathF.Sin(clock * 3.1f));
		}
	}

	public void Back()
	{
		// In preview mode, Back quits the app instead of closing the scene.
		if (preview) App.I.ShutDown();
		else { reveal?.Kill(); Close(); }
	}

	public void Close()
	{
		if (closing) return;
		closing = true;
		// Killing the reveal first stops its pending callbacks from re-enabling the button or
		// playing the entrance cue while the fade-out runs.
		reveal?.Kill(); // Continue/back mid-reveal must not leave the tween driving a freed scene
		App.I.Audio.Play("click");
		Tween t = CreateTween();
		t.SetPauseMode(Tween.TweenPauseMode.Process);
		t.TweenProperty(this, "modulate:a", 0f, 0.45f);
		// The cue is faded out only while it is still playing. Otherwise this would tween a player
		// that has already stopped.
		if (entranceCue != null && entranceCue.Playing)
			t.Parallel().TweenProperty(entranceCue, "volume_db", -60f, 0.45f);
		t.TweenCallback(Callable.From(() => { onClosed?.Invoke(); QueueFree(); }));
	}
}
