/*
 * Shows a villain's quoted line as a banner that drops in at top centre, holds, rises back out and
 * frees itself. `Show` removes any earlier speech under the same parent and builds a clipped
 * portrait, name and wrapped quote, then plays a sound. It defers `Animate`, which needs the
 * panel's laid-out size to place and tween it.
 */
using Godot;
using System.Linq;
using SpellStone.Game.Ui;

namespace SpellStone.Game.Story;

public partial class VillainSpeech : Control
{
	public static VillainSpeech Show(Node parent, string line, float seconds = 3.6f)
	{
		// Keeps one speech per parent; the older ones are freed at end of frame.
		foreach (VillainSpeech old in parent.GetChildren(false).OfType<VillainSpeech>()) old.QueueFree();
		// `ProcessMode.Always` lets the tween keep running while the tree is paused.
		var layer = new VillainSpeech { MouseFilter = MouseFilterEnum.Ignore, Theme = UiKit.Theme, ProcessMode = ProcessModeEnum.Always };
		layer.SetAnchorsAndOffsetsPreset(LayoutPreset.CenterTop);
		parent.AddChild(layer);
		var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
		panel.AddThemeStyleboxOverride("panel", UiKit.Flat(new Color(.12f, .04f, .04f, .94f), Smoulder.Ember, 4, 22));
		var row = UiKit.HBox(16, BoxContainer.AlignmentMode.Begin);
		var clip = new Control { CustomMinimumSize = new Vector2(96, 96), ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
		var portrait = UiKit.Picture(App.I.Story.VillainEnemy, 230);
		// The 230-wide picture is centred in the 96-pixel clip (48 − 115 = −67), so only its
		// middle shows.
		portrait.Position = new Vector2(48 - portrait.CustomMinimumSize.X / 2, -9.8f);
		clip.AddChild(portrait);
		row.AddChild(clip);
		var text = UiKit.VBox(2, BoxContainer.AlignmentMode.Begin);
		text.AddChild(UiKit.Label(App.I.Story.VillainFullName, 22, Smoulder.Ember, UiKit.HeavyFont));
		Label quoted = UiKit.Label($"“{line}”", 28, Smoulder.EmberPale, UiKit.HeavyFont, 6, new Color(.15f, .03f, .02f));
		quoted.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		quoted.CustomMinimumSize = new Vector2(520, 0);
		text.AddChild(quoted);
		row.AddChild(text);
		panel.AddChild(row);
		layer.AddChild(panel);
		// Deferred so container layout has set `panel.Size` before `Animate` reads it.
		layer.CallDeferred(MethodName.Animate, panel, seconds);
		App.I.Audio.Play("cataclysm", -16, .06f);
		return layer;
	}

	void Animate(PanelContainer panel, float seconds)
	{
		// The layer is anchored top-centre, so −Size.X/2 centres the panel, and the panel starts
		// its height plus 20 px above the top.
		panel.Position = new Vector2(-panel.Size.X / 2, -panel.Size.Y - 20);
		var tw = CreateTween();
		tw.TweenProperty(panel, "position:y", 112f, .45f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
		tw.TweenInterval(seconds);
		tw.TweenProperty(panel, "position:y", -panel.Size.Y - 20, .40f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
		tw.TweenCallback(Callable.From(QueueFree));
	}
}
