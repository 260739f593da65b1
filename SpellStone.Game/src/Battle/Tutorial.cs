/*
 * An overlay that walks the player through a fixed run of prompts, advanced only by the four hooks
 * the battle screen calls. Each hook checks the current step, so events that come out of order or
 * repeat are ignored. Init must run before Update: it builds the speech bubble and arrow and picks
 * the target spot. Update then moves them every frame and aims the arrow at the screen point for
 * the current step. Reaching Done, or pressing Skip, hands control back through the screen's
 * FinishTutorial.
 */
using System;
using Godot;
using SpellStone.Game.Ui;
using SpellStone.Game.Story;

namespace SpellStone.Game.Battle;

/// <summary>
/// Guided first battle: the sage walks you through tapping a spot, building, calling a wave
/// and sending the hero, with an arrow pointing at each gesture.
/// </summary>
public partial class Tutorial : Control
{
    private BattleScreen screen = null!;
    private Step step;
    private PanelContainer bubble = null!;
    private Label text = null!;
    private TextureRect pointer = null!;
    private float time;
    private int spot;

    private enum Step { TapSpot, PickTower, CallWave, MoveHero, Done }

    public void Init(BattleScreen battle)
    {
        screen = battle;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignore lets taps pass through this full-screen overlay to the battle beneath it.
        MouseFilter = MouseFilterEnum.Ignore;

        bubble = UiKit.Panel(PanelStyle.Parchment);
        bubble.MouseFilter = MouseFilterEnum.Ignore;
        var row = UiKit.HBox(16, BoxContainer.AlignmentMode.Begin);
        row.AddChild(SageSpeech.Bust(72));
        var col = UiKit.VBox(0);
        col.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        col.AddChild(UiKit.Label(App.I.Story.SageFullName, 18, SageSpeech.Ink, UiKit.HeavyFont));
        text = UiKit.Label("", 26, UiKit.Ink, UiKit.HeavyFont);
        col.AddChild(text);
        row.AddChild(col);
        row.AddChild(UiKit.Button("Skip", ButtonStyle.Stone, new Vector2(110, 52),
            () => screen.FinishTutorial(), 22));
        bubble.AddChild(row);
        bubble.SetAnchorsPreset(LayoutPreset.CenterTop);
        AddChild(bubble);

        pointer = UiKit.Icon("back", 76);
        // The pivot is the centre of the 76-pixel icon, so the quarter-turn rotates it in place.
        pointer.PivotOffset = new(38, 38);
        pointer.RotationDegrees = -90;
        AddChild(pointer);

        // The spot is chosen once, and the TapSpot arrow keeps pointing at it.
        spot = screen.SuggestedSpot();
        Show(Step.TapSpot);
    }

    private void Show(Step s)
    {
        step = s;
        text.Text = s switch
        {
            Step.TapSpot => "Quickly now! Tap a glowing build spot by the road.",
            Step.PickTower => "Tap a tower once to see it, and again to build it.",
            Step.CallWave => "Ready? Tap the flag to call the first wave!",
            Step.MoveHero => "Tap your hero, then tap the road to send them there.",
            _ => ""
        };
        // Shrinks the bubble to fit the new text, so Update centres it by its current width.
        bubble.ResetSize();
        if (s == Step.Done) screen.FinishTutorial();
    }

    // Hooks called by the battle screen.
    public void OnRadialOpened() { if (step == Step.TapSpot) Show(Step.PickTower); }
    /// <summary>
    /// TapSpot is also accepted, so a build that skipped the radial hook still moves on.
    /// </summary>
    public void OnBuilt() { if (step is Step.TapSpot or Step.PickTower) Show(Step.CallWave); }
    /// <summary>
    /// With no hero, the MoveHero prompt is skipped and the tutorial ends.
    /// </summary>
    public void OnWaveCalled() { if (step == Step.CallWave) Show(screen.Sim.Hero != null ? Step.MoveHero : Step.Done); }
    public void OnHeroMoved() { if (step == Step.MoveHero) Show(Step.Done); }

    public void Update()
    {
        time += (float)GetProcessDeltaTime();

        var vp = GetViewportRect().Size;
        bubble.Position = new((vp.X - bubble.Size.X) / 2f, 110);

        Vector2? target = step switch
        {
            Step.TapSpot => screen.SpotScreen(spot),
            Step.CallWave => screen.FlagScreen(),
            Step.MoveHero => screen.HeroScreen(),
            _ => null
        };
        // PickTower and Done have no target, so the arrow is hidden for them.
        pointer.Visible = target.HasValue;
        if (target is { } t)
        {
            // Gentle bob so the eye is drawn to it.
            float bob = Mathf.Abs(Mathf.Sin(time * 4f)) * 18f;
            // The target is clamped inside the viewport. Subtracting 38 centres the icon
            // horizontally, and 110 plus the bob lifts it above the target: a target of (500, 300)
            // gives (462, 190) when the bob is 0.
            pointer.Position = new Vector2(
                Math.Clamp(t.X, 40, vp.X - 40),
                Math.Clamp(t.Y, 140, vp.Y - 40)) - new Vector2(38, 110 + bob);
        }
    }
}
