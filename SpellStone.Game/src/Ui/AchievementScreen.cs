/*
 * Builds a modal full-screen card announcing an achievement. Show creates the control, attaches it
 * to the parent and only then builds the content, because Build reads the viewport and creates
 * tweens and timers on the node. The card's counts come from the profile and catalog. When
 * celebration is true, the card also fades in, pops the crest and plays a fanfare before a timer
 * restores the map music. Back, wired to the Continue button, closes the card once, frees it and
 * then invokes the completion callback.
 */
using System;
using System.Linq;
using Godot;
using SpellStone.Sim;
using SpellStone.Sim.Data;
using SpellStone.Meta;

namespace SpellStone.Game.Ui;

/// <summary>
/// Full-screen card for a permanent achievement: title, crest, campaign
/// statistics, the gem reward and the unlocked crest. As a celebration it plays
/// a fanfare and animates the crest; otherwise it simply shows the earned honour.
/// </summary>
public partial class AchievementScreen : Control, IBackHandler
{
    /// <summary>
    /// Set the first time Back runs; it blocks a second close and stops the fanfare timer from
    /// restarting map music.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Run only after the card has faded out and been queued for freeing.
    /// </summary>
    private Action? onDone;

    public static AchievementScreen Show(Node parent, Profile profile,
                                         AchievementKind kind, Action onDone,
                                         bool celebration = true)
    {
        // ProcessMode Always keeps the tweens and the button working even if the tree beneath the
        // card is paused.
        var s = new AchievementScreen { Name = "Achievement", ProcessMode = ProcessModeEnum.Always, onDone = onDone, Theme = UiKit.Theme };
        s.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Back removes this group membership as soon as closing starts, before the fade finishes.
        s.AddToGroup("modal");
        parent.AddChild(s);
        s.Build(profile, kind, celebration);
        return s;
    }

    private void Build(Profile profile, AchievementKind kind, bool celebration)
    {
        bool perfect = kind == AchievementKind.PerfectGuardian;
        // A safe area shorter than 710 px gets a smaller title and crest (36 instead of 42 pt, 128
        // instead of 176 px).
        bool compact = SafeArea.Rect(GetViewport()).Size.Y < 710f;
        // PerfectGuardian picks one accent and tint pair, and every other kind picks the other;
        // the accent feeds the backdrop, labels and stat frames.
        var accent = new Color(perfect ? "95ddd8" : "e6bd70");

        var dim = new ColorRect { Color = new Color(perfect ? "101e25f5" : "201a19f5") };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);
        var decoration = new AchievementBackdrop { Accent = accent };
        decoration.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(decoration);
        var root = SafeArea.Container(GetViewport(), 14f);
        AddChild(root);
        var center = new CenterContainer();
        root.AddChild(center);

        var column = UiKit.VBox(7, BoxContainer.AlignmentMode.Center);
        column.CustomMinimumSize = new Vector2(880f, 0f);
        center.AddChild(column);
        column.AddChild(UiKit.Label(celebration ? "ACHIEVEMENT UNLOCKED" : "COMPLETION HONOUR",
            17, accent, UiKit.HeavyFont, align: HorizontalAlignment.Center));
        column.AddChild(UiKit.Title(perfect ? "A Perfect Legacy" : "Realm Secured", compact ? 36 : 42, UiKit.Cream));

        var crestHolder = new CenterContainer();
        var crest = new AchievementCrest
        {
            Kind = kind,
            CustomMinimumSize = Vector2.One * (compact ? 128f : 176f)
        };
        crestHolder.AddChild(crest);
        column.AddChild(crestHolder);
        column.AddChild(UiKit.Title(Achievements.Title(kind), 34, accent));
        column.AddChild(UiKit.Label(perfect
            ? "Every campaign star earned. Every challenge conquered.\nYour legend is written in gold."
            : "Every road defended. Every challenge conquered.\nThe realm stands because you stood for it.",
            23, new Color("dfd5c4"), align: HorizontalAlignment.Center));
        column.AddChild(UiKit.Label($"{profile.Difficulty}  ·  Spell & Stone",
            19, accent, UiKit.HeavyFont, align: HorizontalAlignment.Center));
        column.AddChild(UiKit.Spacer(0, 4));
        var catalog = App.I.Catalog;
        var stats = UiKit.HBox(12, BoxContainer.AlignmentMode.Center);
        stats.AddChild(Stat($"{Achievements.MissionsWon(profile, catalog)} / {Achievements.MissionCount(catalog)}", "MISSIONS", accent));
        // The maximum is three stars per level, so 12 levels give a denominator of 36.
        stats.AddChild(Stat($"{Progression.TotalStars(profile)} / {catalog.Levels.Count * 3}", "CAMPAIGN STARS", accent));
        stats.AddChild(Stat($"{catalog.Levels.Count((LevelDef level) => profile.Level(level.Index).Completed)} / {catalog.Levels.Count}", "MAPS CLEARED", accent));
        column.AddChild(stats);
        column.AddChild(UiKit.Spacer(0, 3));
        var reward = UiKit.HBox(12, BoxContainer.AlignmentMode.Center);
        // A kind with no gem reward skips the gem icon, the amount and the separator dot, leaving
        // only the small crest and its text.
        if (Achievements.Gems(kind) > 0)
        {
            reward.AddChild(UiKit.Icon("gem", 35));
            string gems = UiKit.Thousands(Achievements.Gems(kind));
            reward.AddChild(UiKit.Label(celebration ? $"+{gems} gems" : $"{gems} gems awarded",
                28, UiKit.Cream, UiKit.HeavyFont));
            reward.AddChild(UiKit.Label("·", 24, accent));
        }
        reward.AddChild(new AchievementCrest
        {
            Kind = kind,
            CustomMinimumSize = new Vector2(42, 42)
        });
        reward.AddChild(UiKit.Label(perfect ? "Perfect crest unlocked" : "Realm crest unlocked",
            23, accent, UiKit.HeavyFont));
        column.AddChild(reward);
        column.AddChild(UiKit.Label("Your crest is displayed on this save slot and the world map.",
            19, new Color("b8ada1"), align: HorizontalAlignment.Center));
        var footer = new CenterContainer();
        var ok = UiKit.Button("Continue", ButtonStyle.Gold, new Vector2(270, 60),
            Back, 26, "click");
        foreach (var font in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
            ok.AddThemeColorOverride(font, UiKit.Ink);
        ok.FocusMode = FocusModeEnum.All;
        footer.AddChild(ok);
        column.AddChild(footer);
        // Deferred so the focus grab happens after the build completes, leaving keyboard and
        // controller input on Continue.
        ok.CallDeferred(Control.MethodName.GrabFocus);

        // Reduced motion skips the fade-in and the 0.9 s crest pop.
        if (!App.I.Settings.ReducedMotion && celebration)
        {
            // The column starts transparent and the crest at 75% scale. Both tweens run in
            // parallel: the fade lasts 0.6 s, and the crest grows to full size over 0.9 s with a
            // Back transition that overshoots slightly before settling.
            column.Modulate = new Color(1, 1, 1, 0);
            var tw = CreateTween().SetParallel();
            tw.TweenProperty(column, "modulate:a", 1f, 0.6);
            // Keeps the pivot centred once layout sizes the crest, so the scale grows from the
            // middle and not from the top-left corner.
            crest.Resized += () => crest.PivotOffset = crest.Size / 2;
            crest.Scale = Vector2.One * 0.75f;
            tw.TweenProperty(crest, "scale", Vector2.One, 0.9)
              .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        }
        if (celebration)
        {
            // Victory fanfare, then back to the map theme.
            App.I.Audio.Music("victory", 0.2f, false);
            App.I.Audio.Play("star");
            // The 4.1 s timer processes even during pause. Its callback restores map music only if
            // the card still exists, is in the tree and is not closing, because Back switches to
            // map music itself.
            GetTree().CreateTimer(4.1, true).Timeout += () =>
            {
                if (GodotObject.IsInstanceValid(this) && IsInsideTree() && !closing)
                    App.I.Audio.Music("map", 1.2f);
            };
        }
    }

    /// <summary>
    /// One framed statistic tile, with a large number above a small accent-coloured caption.
    /// </summary>
    private static PanelContainer Stat(string number, string caption, Color accent)
    {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(205, 58) };
        panel.AddThemeStyleboxOverride("panel", UiKit.Flat(new Color(0, 0, 0, 0.16f), new Color(accent, 0.3f), 1, 8, 0));
        var box = UiKit.VBox(0, BoxContainer.AlignmentMode.Begin);
        box.AddChild(UiKit.Label(number, 25, UiKit.Cream, UiKit.HeavyFont, align: HorizontalAlignment.Center));
        box.AddChild(UiKit.Label(caption, 14, accent, UiKit.HeavyFont, align: HorizontalAlignment.Center));
        panel.AddChild(box);
        return panel;
    }

    /// <summary>Back / Escape / system back closes the celebration.</summary>
    public void Back()
    {
        // Repeated calls are ignored once closing has started.
        if (closing) return;
        closing = true;
        App.I.Audio.Music("map", 0.5f);
        RemoveFromGroup("modal");
        var tw = CreateTween();
        // With reduced motion the fade has zero duration, so the callback follows immediately.
        tw.TweenProperty(this, "modulate:a", 0f, App.I.Settings.ReducedMotion ? 0f : 0.18f);
        tw.TweenCallback(Callable.From(() =>
        {
            // The card is queued for freeing before onDone runs.
            QueueFree();
            onDone?.Invoke();
        }));
    }
}
