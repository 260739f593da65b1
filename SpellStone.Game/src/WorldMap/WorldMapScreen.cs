/*
 * Runs the world map scene: the map art, the level pins and their footprint trails, the HUD and
 * the level panel, all driven by the active profile's progress. _Ready picks a profile, builds the
 * map, the HUD and the pins in that order, aims the camera, then defers the story and achievement
 * steps so they start once the scene is in the tree. The flags revealing, chroniclePlaying and
 * achievementQueueActive are shared between these async steps: they hold off input and the
 * achievement queue while a reveal, chapter card or chronicle runs. Taps and keys reach pins
 * through the camera's events and end in OpenLevel, whose Battle button stores the chosen level
 * and mission on App and routes to the battle scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using SpellStone.Game.Battle;
using SpellStone.Game.Dev;
using SpellStone.Game.Rooms;
using SpellStone.Game.Story;
using SpellStone.Game.Ui;
using SpellStone.Meta;
using SpellStone.Sim;
using SpellStone.Sim.Data;

namespace SpellStone.Game.WorldMap;

public partial class WorldMapScreen : Node2D, IBackHandler
{
    /// <summary>
    /// Given to the camera as its Focus rectangle: 2560 by 1920 world units, starting 256 units in
    /// from the map's left edge.
    /// </summary>
    private static readonly Rect2 Core = new(256, 0, 2560, 1920);

    /// <summary>
    /// Set in _Ready before anything is built; BuildMap, RefreshPins and PinPos all read it.
    /// </summary>
    private WorldMapDef map = null!;
    /// <summary>
    /// Either the live save, an in-memory achievement demo or a generated dev profile; every
    /// progress query and every save on this screen goes through it.
    /// </summary>
    private Profile profile = null!;
    private PanZoomCamera cam = null!;
    private Node2D trailLayer = null!;
    private Node2D pinLayer = null!;
    private Node2D sorted = null!;
    private CanvasLayer hud = null!;
    private Control hudRoot = null!;
    private Label upgradePoints = null!;
    private Label gems = null!;
    /// <summary>
    /// Pins on screen keyed by their 1-based level number; RefreshPins rebuilds it and AddPin
    /// overwrites an existing key.
    /// </summary>
    private readonly Dictionary<int, MapPin> pins = new();
    /// <summary>
    /// Unseen-content badges keyed by the room button's label; UpdateHud indexes all four room
    /// labels, so each RoomButton call must keep its label.
    /// </summary>
    private readonly Dictionary<string, Control> badges = new();
    /// <summary>
    /// HUD controls whose screen rectangles swallow touches, hover and taps so the map underneath
    /// does not react.
    /// </summary>
    private readonly List<Control> blockers = new();
    /// <summary>
    /// True while a reveal or the first-chapter intro plays; taps, keyboard pin steps and hover are
    /// ignored, the achievement queue waits, and RefreshPins leaves out the pin being revealed.
    /// </summary>
    private bool revealing;
    /// <summary>
    /// Stops ShowPendingAchievements from starting a second queue while one is waiting or showing.
    /// </summary>
    private bool achievementQueueActive;
    private bool chroniclePlaying;
    /// <summary>
    /// The highlighted pin, set by the mouse in UpdateHover or by arrow keys in KeyboardPin; accept
    /// opens it.
    /// </summary>
    private MapPin? hovered;

    /// <summary>
    /// Returns a chapter's index only when the level is that chapter's first level and the
    /// "chapter:&lt;index&gt;" flag is not yet set, otherwise -1. If chapter 2 starts at level 9
    /// and is unflagged, level 9 gives 2 and level 10 gives -1; once ChapterArrives adds the flag,
    /// level 9 gives -1 too.
    /// </summary>
    private int OpensChapter(int level)
    {
        // A negative chapter means the level belongs to no chapter; the check below keeps it from
        // indexing Chapters.
        int chapter = ChapterOf(level);
        return chapter >= 0 && App.I.Story.Chapters[chapter].FirstLevel == level &&
               !profile.Flags.Contains($"chapter:{chapter}")
            ? chapter
            : -1;
    }

    private async void IntroduceFirstChapter()
    {
        // Runs only when level 1 still opens chapter 0 and level 1 is not completed, so a
        // returning player does not see the opening card again.
        if (OpensChapter(1) != 0 || Progression.IsCompleted(profile, 1))
        {
            return;
        }

        // Held for the whole wait and card so taps and keyboard cannot open a level underneath,
        // and queued achievements wait.
        revealing = true;
        await ToSignal(GetTree().CreateTimer(3.4), SceneTreeTimer.SignalName.Timeout);
        await ChapterArrives(0);
        revealing = false;
    }

    /// <summary>
    /// Celebrates a finished chapter: zooms to the centre of its pins, lets a gold burst and star
    /// sound go off at each pin in level order, and shows the chapter card with a "CHAPTER
    /// &lt;numeral&gt; WON · &lt;REGION&gt;" kicker.
    /// </summary>
    private async Task ChapterWon(int index)
    {
        var chapter = App.I.Story.Chapters[index];
        List<int> levels = LevelsOf(chapter);
        Vector2 centre = Centre(levels);
        cam.ZoomTo(centre + new Vector2(0, 220), cam.MinZoom * 1.25f, 1.6f);
        // The flare sequence starts after 1.2 s and spaces pins 0.3 s apart; it runs alongside the
        // card, which opens after 0.8 s.
        Tween flares = CreateTween();
        flares.TweenInterval(1.2);
        foreach (int level in levels)
        {
            Vector2 at = PinPos(level);
            flares.TweenCallback(Callable.From(() =>
            {
                Fx.Burst(this, at + new Vector2(0, -50), UiKit.Gold, 22, 220, "spark", 0.8f, 0.9f, -40, 180);
                Fx.Burst(this, at + new Vector2(0, -50), new Color(1, 1, 1, 0.8f), 8, 90, "spark", 1.2f, 0.6f, 0, 180);
                App.I.Audio.Play("star", -12, 0.06f);
            }));
            flares.TweenInterval(0.3);
        }

        await ToSignal(GetTree().CreateTimer(0.8), SceneTreeTimer.SignalName.Timeout);
        await ShowChapterCard(index, chapter.Text, "CHAPTER " + Chronicle.Numerals[index] +
                                                   " WON  ·  " + chapter.Region.ToUpperInvariant());
        // Flares still queued when the player closes the card are dropped here.
        flares.Kill();
    }

    /// <summary>
    /// Opens a chapter: marks and saves its flag first, so OpensChapter reports it no more even if
    /// the scene is left mid-card, then shows the chapter intro card and returns the camera to
    /// where it was.
    /// </summary>
    private async Task ChapterArrives(int index)
    {
        profile.Flags.Add($"chapter:{index}");
        App.I.SaveProfile();
        var chapter = App.I.Story.Chapters[index];
        // Camera position and zoom are captured before the chapter zoom so the last step can
        // restore them.
        Vector2 returnTo = cam.Position;
        float zoom = cam.ZoomLevel;
        cam.ZoomTo(Centre(LevelsOf(chapter)) + new Vector2(0, 150), cam.MinZoom * 1.2f, 1.8f);
        App.I.Audio.Play("horn", -6, 0.06f);
        await ToSignal(GetTree().CreateTimer(1.0), SceneTreeTimer.SignalName.Timeout);
        await ShowChapterCard(index, chapter.Intro, null);
        cam.ZoomTo(returnTo, zoom, 0.9f);
    }

    /// <summary>
    /// Levels FirstLevel through LastLevel inclusive, minus any past the map's last pin, because
    /// PinPos indexes map.Pins. With FirstLevel 5, LastLevel 8 and six pins this gives 5 and 6.
    /// </summary>
    private List<int> LevelsOf(StoryData.Chapter chapter) => Enumerable
        .Range(chapter.FirstLevel, chapter.LastLevel - chapter.FirstLevel + 1)
        .Where(l => l <= map.Pins.Count).ToList();

    /// <summary>
    /// Mean of the pins' positions; Math.Max keeps an empty list from dividing by zero and yields
    /// Vector2.Zero.
    /// </summary>
    private Vector2 Centre(List<int> levels) =>
        levels.Select(PinPos).Aggregate(Vector2.Zero, (a, b) => a + b) / Math.Max(1, levels.Count);

    /// <summary>A chapter's page over a darkening veil. The preface types in,
    /// and a tap finishes it or turns the page.</summary>
    private async Task ShowChapterCard(int index, string text, string? kicker)
    {
        // The HUD is hidden while the card is up and shown again at the end of this method.
        hudRoot.Visible = false;
        // Stops the mouse so taps do not fall through to the map; the "modal" group is what
        // _UnhandledInput, UpdateHover and ShowPendingAchievements check.
        var overlay = new Control { Theme = UiKit.Theme, MouseFilter = Control.MouseFilterEnum.Stop };
        overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        overlay.AddToGroup("modal");
        hud.AddChild(overlay);

        // A 4 by 128 vertical gradient, clear at the top and 55% dark at the bottom, stretched
        // across the lower 60% of the viewport and faded in over 0.5 s.
        var gradient = new Gradient();
        gradient.SetColor(0, new Color(0.04f, 0.03f, 0.02f, 0));
        gradient.SetColor(1, new Color(0.04f, 0.03f, 0.02f, 0.55f));
        var veil = new TextureRect
        {
            Texture = new GradientTexture2D { Gradient = gradient, Width = 4, Height = 128, FillTo = new Vector2(0, 1) },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore, Modulate = Colors.Transparent
        };
        veil.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomWide);
        veil.OffsetTop = -overlay.GetViewportRect().Size.Y * 0.6f;
        overlay.AddChild(veil);
        veil.CreateTween().TweenProperty(veil, "modulate:a", 1f, 0.5);

        // ChapterPanel supplies the moving page holder, the text label and the tween that types
        // the text in.
        var (holder, tale, reveal) = Chronicle.ChapterPanel(overlay, index, App.I.Story.Chapters[index], false, text, kicker);
        var hint = UiKit.HudLabel("Tap to continue", 22);
        hint.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterBottom);
        hint.GrowHorizontal = Control.GrowDirection.Both;
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.OffsetTop = -28;
        hint.OffsetBottom = -2;
        hint.Modulate = Colors.Transparent;
        overlay.AddChild(hint);

        // done completes only on a press after typing has finished; typed makes Skip run once
        // whether typing ends by itself (reveal.Finished) or by a press.
        var done = new TaskCompletionSource();
        bool typed = false;
        void Skip()
        {
            if (typed)
            {
                return;
            }
            typed = true;
            // When typing already ended on its own the tween is no longer valid, so it is only
            // killed while still running.
            if (reveal.IsValid())
            {
                reveal.Kill();
            }
            // Snaps the page and text to their finished state so a press mid-animation shows the
            // whole page at once.
            holder.Position = Vector2.Zero;
            tale.VisibleRatio = 1;
            // The prompt breathes, so the page reads as waiting rather than stuck.
            Tween breathe = hint.CreateTween().SetLoops();
            breathe.TweenProperty(hint, "modulate:a", 0.9f, 0.6);
            breathe.TweenProperty(hint, "modulate:a", 0.35f, 0.6);
        }

        reveal.Finished += Skip;
        overlay.FocusMode = Control.FocusModeEnum.All;
        // Deferred so the overlay is in the tree when it takes focus; the focus lets ui_accept key
        // presses reach GuiInput, not just clicks.
        overlay.CallDeferred(Control.MethodName.GrabFocus);
        overlay.GuiInput += e =>
        {
            // First press finishes typing, second press closes the card.
            if (e is InputEventMouseButton { Pressed: true } || e.IsActionPressed("ui_accept"))
            {
                overlay.AcceptEvent();
                if (typed)
                {
                    done.TrySetResult();
                }
                else
                {
                    Skip();
                }
            }
        };
        // In a dev screenshot run nobody presses, so the card closes after a fixed 4 s.
        if (App.I.Dev.Shot == null)
        {
            await done.Task;
        }
        else
        {
            await ToSignal(GetTree().CreateTimer(4.0), SceneTreeTimer.SignalName.Timeout);
        }

        App.I.Audio.Play("click", 0, 0.06f);
        // The overlay fades and the page drops 160 units with Back easing, both over 0.35 s at
        // once; the overlay is freed only after both end.
        var turn = overlay.CreateTween().SetParallel();
        turn.TweenProperty(overlay, "modulate:a", 0f, 0.35);
        turn.TweenProperty(holder, "position:y", 160f, 0.35).SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Back);
        await ToSignal(turn, Tween.SignalName.Finished);
        overlay.QueueFree();
        hudRoot.Visible = true;
    }

    /// <summary>
    /// Order matters: the profile must exist before BuildMap, BuildHud and RefreshPins; BuildMap
    /// creates the camera and the layers the later calls use.
    /// </summary>
    public override void _Ready()
    {
        var app = App.I;
        map = app.Catalog.WorldMap;
        // Profile source in order: an achievement preview, the active save, then a generated dev
        // profile.
        profile = app.Dev.AchievementPreview is { } previewKind
            ? AchievementPreviewProfile(previewKind)
            : app.Profile ?? DevProfile();
        // The "chapter" dev shot forces a reveal of the requested level, so PlayReveal below
        // animates it.
        if (app.Dev.Shot == "chapter" && app.Dev.Level > 1)
        {
            profile.PendingReveal = app.Dev.Level;
        }

        app.Audio.Music("map", 1.2f);
        BuildMap();
        BuildHud();
        RefreshPins();

        // Camera target: with a reveal pending, the pin before it, where the trail starts; else
        // the next level; when NextLevel returns 0 or less, the last level. PendingReveal 7 aims
        // at pin 6; the clamp keeps the result a valid pin.
        int next = Progression.NextLevel(profile, app.Catalog);
        int focus = profile.PendingReveal > 0 ? profile.PendingReveal - 1 : next > 0 ? next : app.Catalog.Levels.Count;
        Vector2 focusPos = PinPos(Math.Clamp(focus, 1, map.Pins.Count));
        // First visit, or the "mapintro" shot, sweeps in from the map's top-right corner to the
        // target; the flag is added so later loads jump straight there.
        if ((!profile.Flags.Contains("map_intro") && app.Dev.Shot == null) || app.Dev.Shot == "mapintro")
        {
            profile.Flags.Add("map_intro");
            cam.Sweep(new Vector2(map.Width, 0), focusPos, 1.35f, 2.6f, 0.4f);
        }
        else
        {
            cam.JumpTo(focusPos);
            cam.PanTo(focusPos, 0.01f);
        }

        // A pending reveal and the interludes exclude each other here because PlayReveal calls
        // ShowPendingInterludes itself when done.
        if (app.Dev.AchievementPreview == null && profile.PendingReveal > 0 && app.Dev.Shot is null or "chapter")
        {
            CallDeferred(MethodName.PlayReveal);
        }
        else if (app.Dev.AchievementPreview == null && app.Dev.Shot is null or "pending")
        {
            CallDeferred(MethodName.ShowPendingInterludes);
        }
        // The first-chapter intro only runs when no reveal is pending; it checks on its own
        // whether chapter 0 is still unflagged.
        if (app.Dev.AchievementPreview == null && profile.PendingReveal == 0 && app.Dev.Shot is null or "chapter")
        {
            CallDeferred(MethodName.IntroduceFirstChapter);
        }
        // Achievements show as a single preview in demo mode, otherwise as the pending queue,
        // which waits for reveals, chronicle and modals.
        if (app.Dev.AchievementPreview != null)
        {
            CallDeferred(MethodName.ShowAchievementPreview);
        }
        else if (app.Dev.Shot == null)
        {
            CallDeferred(MethodName.ShowPendingAchievements);
        }

        // Dev screenshot setups: each prepares the profile or opens a panel, then schedules
        // capture after a delay long enough for its animations.
        switch (app.Dev.Shot)
        {
            case "map": Screenshot.CaptureAfter(this, 1.5f); break;
            case "guardian" or "perfect-guardian": Screenshot.CaptureAfter(this, app.Dev.After); break;
            case "mapintro": Screenshot.CaptureSequence(this, 0.02f, 12, 0.28f); break;
            case "upgrades" or "upgrades-mastered":
                SpendPointsForShot();
                OpenRoom(new UpgradesRoom());
                Screenshot.CaptureAfter(this, 1.5f);
                break;
            case "heroes":
                TrainForShot();
                OpenRoom(new HeroesRoom());
                Screenshot.CaptureAfter(this, 1.5f);
                break;
            case "shop": OpenRoom(new ShopRoom()); Screenshot.CaptureAfter(this, 1.5f); break;
            case "encyclopedia": OpenRoom(new EncyclopediaRoom()); Screenshot.CaptureAfter(this, 1.5f); break;
            case "levelpanel":
                CallDeferred(MethodName.ShotLevelPanel);
                Screenshot.CaptureAfter(this, 1.5f);
                break;
            case "settings":
                CallDeferred(MethodName.ToggleSettings);
                Screenshot.CaptureAfter(this, 1.2f);
                break;
            case "chapter":
                Screenshot.CaptureAfter(this, app.Dev.After);
                break;
            case "pending":
                app.PendingStory = app.Dev.Level;
                Screenshot.CaptureAfter(this, app.Dev.After);
                break;
            case "chronicle":
                CallDeferred(MethodName.ShotChronicle);
                Screenshot.CaptureAfter(this, app.Dev.After);
                break;
            case "interlude":
                // Falls back to the first interlude when the requested level has none.
                VillainCard.Show(hud, app.Story.InterludeAfter(app.Dev.Level) ?? app.Story.Interludes[0], null, false);
                Screenshot.CaptureAfter(this, 9);
                break;
        }
    }

    /// <summary>
    /// Builds an in-memory profile where every level is completed with 3 stars and, where the level
    /// has challenges, both challenge missions won, then awards every eligible achievement. The
    /// Guardian preview gives levels with Index 1 or less only 2 stars; the PerfectGuardian preview
    /// acknowledges Guardian up front.
    /// </summary>
    private Profile AchievementPreviewProfile(AchievementKind kind)
    {
        Profile preview = Progression.NewProfile(App.I.Catalog, App.I.Dev.Difficulty);
        foreach (LevelDef level in App.I.Catalog.Levels)
        {
            // The Guardian preview misses a star on the first map.
            preview.Levels[level.Index] = new LevelProgress
            {
                Completed = true,
                Stars = kind == AchievementKind.Guardian && level.Index <= 1 ? 2 : 3,
                HeroicWon = level.HasChallenges(),
                OnslaughtWon = level.HasChallenges()
            };
        }
        // Skips the map intro sweep and puts the Chronicle button on the room bar.
        preview.Flags.Add("map_intro");
        preview.Flags.Add("chronicle");
        Achievements.AwardEligible(preview, App.I.Catalog);
        if (kind == AchievementKind.PerfectGuardian)
        {
            Achievements.Acknowledge(preview, AchievementKind.Guardian);
        }
        return preview;
    }

    /// <summary>
    /// Shows the chosen demo achievement; closing it acknowledges it on the in-memory profile and
    /// refreshes the HUD, with no save.
    /// </summary>
    private void ShowAchievementPreview()
    {
        AchievementKind kind = App.I.Dev.AchievementPreview!.Value;
        GD.Print($"Achievement preview: {Achievements.Id(kind)} (in-memory demo save)");
        AchievementScreen.Show(hud, profile, kind, () =>
        {
            Achievements.Acknowledge(profile, kind);
            UpdateHud();
        }, true);
    }

    /// <summary>
    /// Starts the pending-achievement queue once nothing else is on screen. It polls every frame
    /// while the router is busy, a reveal or chronicle plays, or any "modal" node exists, and stops
    /// if this node has been freed or left the tree.
    /// </summary>
    private async void ShowPendingAchievements()
    {
        if (achievementQueueActive || App.I.Dev.AchievementPreview != null ||
            !Achievements.Pending(profile).Any())
        {
            return;
        }
        achievementQueueActive = true;
        while (GodotObject.IsInstanceValid(this) && IsInsideTree() &&
               (App.I.Router.Busy || revealing || chroniclePlaying ||
                GetTree().GetNodesInGroup("modal").Count > 0))
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
        {
            return;
        }
        ShowNextPendingAchievement();
    }

    /// <summary>
    /// Shows one pending achievement at a time; its close callback acknowledges and saves it, then
    /// calls this method again, so the queue drains one screen after another. When nothing is left
    /// it clears the queue flag and refreshes the HUD.
    /// </summary>
    private void ShowNextPendingAchievement()
    {
        AchievementKind[] pending = Achievements.Pending(profile).ToArray();
        if (pending.Length == 0)
        {
            achievementQueueActive = false;
            UpdateHud();
            return;
        }
        AchievementKind kind = pending[0];
        AchievementScreen.Show(hud, profile, kind, () =>
        {
            Achievements.Acknowledge(profile, kind);
            App.I.SaveProfile();
            ShowNextPendingAchievement();
        }, true);
    }

    /// <summary>
    /// Dev Level picks the chronicle beat: Level 3 starts at beat 2, and the clamp keeps it in
    /// 0..5. From Level 4 on, a fake record is filled in first.
    /// </summary>
    private void ShotChronicle()
    {
        if (App.I.Dev.Level >= 4)
        {
            FakeRecord();
        }
        PlayChronicle((Chronicle.Beat)Math.Clamp(App.I.Dev.Level - 1, 0, 5));
    }

    /// <summary>A believable chronicle for the screenshot: a busy campaign with
    /// every enemy seen.</summary>
    private void FakeRecord()
    {
        var record = profile.Record;
        // Fixed seed so every screenshot run gets the same numbers: bosses get 2 to 11 kills,
        // other enemies 40 to 1399, since Random.Next excludes its upper bound.
        var rng = new Random(7);
        foreach (var e in App.I.Catalog.Enemies.Values)
        {
            record.Kills[e.Id] = e.Boss ? rng.Next(2, 12) : rng.Next(40, 1400);
            profile.Seen.Add("enemy:" + e.Id);
        }
        // Set after the loop, so it replaces whatever the loop gave this id.
        record.Kills["ashking"] = 1;
        foreach (var t in App.I.Catalog.Towers.Keys)
        {
            record.TowersBuilt[t] = rng.Next(20, 240);
        }
        foreach (var h in App.I.Catalog.HeroList)
        {
            record.HeroBattles[h.Id] = rng.Next(1, 30);
        }
        record.Battles = 41;
        record.Victories = 26;
        record.Upgrades = 512;
        record.PowerupsCast = 230;
        record.HeroSpecials = 388;
        record.GoldEarned = 184320;
        record.LivesLost = 96;
        record.ClosestCallLives = 2;
        record.ClosestCallLevel = 18;
        record.BloodiestKills = 612;
        record.BloodiestLevel = 22;
        record.BattleSeconds = 36400;
        record.Since = profile.CreatedUtc;
    }

    /// <summary>Train every attribute of the selected hero as far as it goes,
    /// for the Heroes screenshot.</summary>
    private void TrainForShot()
    {
        // Repeats full passes over every attribute until a pass trains nothing, so points freed up
        // late are still spent.
        bool any = true;
        while (any)
        {
            any = false;
            foreach (var attribute in Enum.GetValues<HeroAttribute>())
            {
                any |= Progression.Train(profile, profile.SelectedHero, attribute);
            }
        }
    }

    /// <summary>
    /// Campaign shots open the next level, at least level 1. Challenge shots mark the dev level
    /// complete with 3 stars, and for Onslaught also Heroic won, which the tab tooltips name as
    /// what opens each challenge.
    /// </summary>
    private void ShotLevelPanel()
    {
        int next = Math.Max(1, Progression.NextLevel(profile, App.I.Catalog));
        if (App.I.Dev.Mission != Mission.Campaign)
        {
            next = Math.Clamp(App.I.Dev.Level, 1, App.I.Catalog.Levels.Count);
            profile.Levels[next] = new LevelProgress
            {
                Completed = true,
                Stars = 3,
                HeroicWon = App.I.Dev.Mission == Mission.Onslaught
            };
        }
        OpenLevel(next);
    }

    /// <summary>
    /// Same pattern as TrainForShot: keeps buying across all upgrade lines until a pass buys
    /// nothing.
    /// </summary>
    private void SpendPointsForShot()
    {
        bool any = true;
        while (any)
        {
            any = false;
            foreach (var line in App.I.Catalog.UpgradeLines)
            {
                any |= Progression.BuyUpgrade(profile, App.I.Catalog, line.Id);
            }
        }
    }

    /// <summary>
    /// Fakes a campaign won up to Dev.Progress, or every level for the "upgrades-mastered" shot,
    /// through the same ApplyBattleResult path a real battle uses. Each win loses 3 more lives than
    /// the last: level 2 ends with StartingLives minus 6, and its stars come from Rules.StarsFor of
    /// that count.
    /// </summary>
    private Profile DevProfile()
    {
        Profile p = Progression.NewProfile(App.I.Catalog, App.I.Dev.Difficulty);
        bool mastered = App.I.Dev.Shot == "upgrades-mastered";
        for (int i = 1; i <= (mastered ? App.I.Catalog.Levels.Count : App.I.Dev.Progress); i++)
        {
            Progression.ApplyBattleResult(p, App.I.Catalog, i, new Sim.Battle.BattleResult
            {
                Won = true,
                LivesLeft = mastered ? Rules.StartingLives : Rules.StartingLives - i * 3,
                Stars = mastered ? 3 : Rules.StarsFor(Rules.StartingLives - i * 3),
                EnemiesSeen = new() { "goblin", "orc", "bat", "imp" }
            }, p.SelectedHero, Mission.Campaign);
        }
        // Cleared so the generated wins do not leave a reveal pending when the map opens.
        p.PendingReveal = 0;
        p.Gems += 380;
        p.Flags.Add("map_intro");
        Progression.RefreshDiscoveries(p, App.I.Catalog);
        return p;
    }

    /// <summary>
    /// Levels are 1-based; map.Pins is 0-based.
    /// </summary>
    private Vector2 PinPos(int level) => new(map.Pins[level - 1].X, map.Pins[level - 1].Y);

    // ------------------------------------------------------- world building

    private void BuildMap()
    {
        // Child order sets draw order: ground, rivers, ground props, trail, y-sorted decor, then
        // pins, region labels and clouds raised by their ZIndex values.
        Vector2 size = new(map.Width, map.Height);
        LevelArt.Palette world = LevelArt.PaletteFor("world");
        string[] regions = ["grass", "olive", "ash", "forest"];
        Texture2D[] textures = [.. regions.Select(name => GD.Load<Texture2D>($"res://textures/worldmap/{name}.png"))];

        // Maps each region's theme to an index into the textures array: crags to olive, ashen to
        // ash, forest to forest, anything else to grass.
        int[] themes = [.. map.Regions.Select(r => r.Theme switch { "crags" => 1, "ashen" => 2, "forest" => 3, _ => 0 })];

        AddChild(LevelArt.BakeGround(size, world, [], 120,
            [.. map.Regions.Select(r => (new Vector2(r.X, r.Y), LevelArt.PaletteFor(r.Theme)))], null,
            Borders(size), null, null, textures, themes, 0.5f));

        var riverTex = GD.Load<Texture2D>("res://textures/worldmap/river.png");
        foreach (List<float[]> river in map.Rivers)
        {
            AddChild(LevelArt.River(river, false, "world", false, riverTex));
        }

        var groundProps = new Node2D();
        AddChild(groundProps);

        trailLayer = new Node2D { Name = "Trail" };
        AddChild(trailLayer);
        sorted = new Node2D { YSortEnabled = true };
        AddChild(sorted);
        // A 560 by 560 square around each pin, handed to Decor as claimed space.
        var claimed = map.Pins.Select(p => new Rect2(p.X - 280, p.Y - 280, 560, 560)).ToList();
        LevelArt.Decor(map.Decor, groundProps, sorted,
            at => map.Regions.MinBy(r => at.DistanceSquaredTo(new Vector2(r.X, r.Y)))?.Theme,
            claimed);
        pinLayer = new Node2D { Name = "Pins", ZIndex = 5 };
        AddChild(pinLayer);

        foreach (WorldRegionDef region in map.Regions)
        {
            var label = UiKit.Title(region.Name, 54);
            label.Size = new Vector2(900, 90);
            label.Position = new Vector2(region.LabelX, region.LabelY) - new Vector2(450, 45);
            label.ZIndex = 3;
            AddChild(label);
        }

        // Unseeded, so cloud heights differ each time the map loads.
        var rng = new RandomNumberGenerator();
        for (int i = 0; i < 6; i++)
        {
            // Six clouds cycle through variants 1, 2, 3; each is scaled so its width is 980, 820
            // or 460 units whatever the texture's pixel size, and only variant 1 gets the cloud
            // shader.
            int variant = 1 + i % 3;
            var tex = GD.Load<Texture2D>($"res://art/kit/clouds/cloud_{variant}.png");
            float width = variant == 1 ? 980f : variant == 2 ? 820f : 460f;
            var cloud = new Sprite2D
            {
                Texture = tex,
                Centered = false,
                Scale = Vector2.One * width / tex.GetWidth(),
                TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps
            };
            if (variant == 1)
            {
                cloud.Material = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/worldmap_cloud.gdshader") };
            }
            cloud.Modulate = new Color(1, 1, 1, 0.9f);
            cloud.ZIndex = 8;
            float band = rng.RandfRange(100f, 1800f);
            AddChild(cloud);
            Tween drift = cloud.CreateTween().SetLoops();
            // Each cloud starts 700 units further right than the one before and drifts 4200 units
            // rightwards, taking 10 s longer per index: cloud 2 goes from x 500 to 4700 in 160 s,
            // then the loop puts it back at its start.
            float start = -900 + i * 700;
            drift.TweenProperty(cloud, "position", new Vector2(start, band), 0);
            drift.TweenProperty(cloud, "position", new Vector2(start + 4200, band), 140 + i * 10);
            drift.TweenProperty(cloud, "position", new Vector2(-900, band), 0);
        }

        // The camera is bounded to the whole map; Tapped and PressStarted carry both world and
        // screen positions to the handlers below.
        cam = new PanZoomCamera { Bounds = new Rect2(Vector2.Zero, size), Focus = Core, MaxZoomFactor = 1.6f };
        AddChild(cam);
        cam.MakeCurrent();
        cam.Tapped += OnTap;
        cam.PressStarted += OnPinPress;
    }

    /// <summary>
    /// Negative for a level outside every chapter; callers check for that.
    /// </summary>
    private static int ChapterOf(int level) => App.I.Story.ChapterOf(level);

    /// <summary>Chapter cells for the region borders: every pin and every point
    /// of its trail. A trail that crosses into a new chapter counts its first
    /// half to the chapter it leaves.</summary>
    private Node2D Borders(Vector2 size)
    {
        // Level 1 contributes only its pin; later levels add their pin and each trail point, and
        // levels in no chapter add nothing.
        List<(Vector2 At, int Chapter)> cells = [];
        for (int level = 1; level <= map.Pins.Count; level++)
        {
            int chapter = ChapterOf(level);
            if (chapter < 0)
            {
                continue;
            }
            cells.Add((PinPos(level), chapter));
            if (level != 1)
            {
                List<float[]> trail = map.Pins[level - 1].Trail;
                int before = ChapterOf(level - 1);
                // Points before the trail's midpoint go to the chapter being left. With 5 points
                // the threshold is 2.0, so points 0 and 1 go to the old chapter and 2 to 4 to the
                // new; with 4 points it is 1.5, so 0 and 1 go old, 2 and 3 new.
                for (int i = 0; i < trail.Count; i++)
                {
                    cells.Add((new Vector2(trail[i][0], trail[i][1]),
                        before >= 0 && before != chapter && i < trail.Count / 2f - 0.5f
                            ? before
                            : chapter));
                }
            }
        }
        return RegionBorders.Build(size, cells, App.I.Story.Chapters.Count);
    }

    /// <summary>
    /// Rebuilds every trail and pin from the profile. QueueFree defers the old nodes' removal, so
    /// they are gone by the end of the frame, but the dictionary is cleared at once.
    /// </summary>
    private void RefreshPins()
    {
        foreach (Node child in trailLayer.GetChildren())
        {
            child.QueueFree();
        }
        foreach (MapPin pin in pins.Values)
        {
            pin.QueueFree();
        }
        pins.Clear();

        for (int level = 1; level <= map.Pins.Count; level++)
        {
            PinState state = Progression.Pin(profile, App.I.Catalog, level);
            // Hidden levels get neither pin nor trail; during a reveal the new pin is left out so
            // PlayReveal can draw its trail and pin animated.
            if (state == PinState.Hidden || (revealing && level == profile.PendingReveal))
            {
                continue;
            }
            if (level > 1)
            {
                // Each trail leads into its level from the previous pin, so level 1 has none.
                DrawTrail(level, true);
            }
            AddPin(level, state);
        }
    }

    /// <summary>
    /// Draws a pin at the level's position with its state and stars, showing the hardest mission
    /// won: Onslaught over Heroic over Campaign.
    /// </summary>
    private MapPin AddPin(int level, PinState state)
    {
        var pin = new MapPin { Position = PinPos(level) };
        pinLayer.AddChild(pin);
        LevelProgress progress = profile.Level(level);
        pin.Build(level, state, progress.Stars,
            progress.OnslaughtWon ? Mission.Onslaught : progress.HeroicWon ? Mission.Heroic : Mission.Campaign);
        pins[level] = pin;
        return pin;
    }

    /// <summary>The pin whose hit area holds the world point, the nearest one where areas
    /// overlap; null when none does.</summary>
    private MapPin? PinAt(Vector2 world) =>
        pins.Values.Where(p => MapPin.HitRect.HasPoint(p.ToLocal(world)))
            .OrderBy(p => p.GlobalPosition.DistanceSquaredTo(world)).FirstOrDefault();

    /// <summary>
    /// Lays footprints along a smoothed path from the previous pin through the stored trail points
    /// to this pin, and returns them in walking order. instant shows them at once; otherwise they
    /// start transparent for PlayReveal to fade in.
    /// </summary>
    private List<Node2D> DrawTrail(int level, bool instant)
    {
        var control = new List<Vector2> { PinPos(level - 1) };
        control.AddRange(map.Pins[level - 1].Trail.Select(p => new Vector2(p[0], p[1])));
        control.Add(PinPos(level));
        Vector2[] curve = LevelArt.Smooth([.. control], 6);

        var prints = new List<Node2D>();
        // s is the distance along the current segment to the next print; subtracting the segment
        // length afterwards carries leftovers over, so prints stay 44 units apart across segment
        // joins.
        float s = 0, step = 44;
        bool left = true;
        for (int i = 1; i < curve.Length; i++)
        {
            Vector2 a = curve[i - 1], b = curve[i];
            float len = a.DistanceTo(b);
            Vector2 dir = (b - a).Normalized();
            while (s <= len)
            {
                Vector2 p = a + dir * s;
                // Prints within 60 units of either pin are skipped so they do not sit under the
                // pins.
                if (p.DistanceTo(control[0]) > 60 && p.DistanceTo(control[^1]) > 60)
                {
                    var print = App.I.Art.Sprite("footprint", 3f);
                    print.Scale *= 1.7f;
                    // Alternates 10 units to each side of the path and turns the sprite to the
                    // direction of travel; left only flips when a print is actually placed.
                    print.Position = p + dir.Orthogonal() * (left ? 10 : -10);
                    print.Rotation = dir.Angle() + Mathf.Pi / 2;
                    print.Modulate = new Color(1, 1, 1, instant ? 0.85f : 0f);
                    trailLayer.AddChild(print);
                    prints.Add(print);
                    left = !left;
                }
                s += step;
            }
            s -= len;
        }
        return prints;
    }

    /// <summary>The new pin stakes in while the camera travels the trail to it.</summary>
    private async void PlayReveal()
    {
        // Level 1 has no trail and levels past the last pin have no position, so these just clear
        // the pending reveal.
        int level = profile.PendingReveal;
        if (level < 2 || level > map.Pins.Count)
        {
            profile.PendingReveal = 0;
            return;
        }
        revealing = true;
        // Runs with revealing already set, so the pending pin is left out.
        RefreshPins();   // Everything but the newly revealed pin.

        int chapter = OpensChapter(level);
        // A new chapter's first level means the previous chapter is done: chapter 3 opening plays
        // the win for chapter 2 first. Chapter 0 has no predecessor and skips this.
        if (chapter > 0)
        {
            await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
            await ChapterWon(chapter - 1);
            cam.ZoomTo(PinPos(level - 1), cam.DefaultZoom, 1.0f);
            await ToSignal(GetTree().CreateTimer(1.0), SceneTreeTimer.SignalName.Timeout);
        }
        cam.PanTo(PinPos(level - 1), 0.6f);
        await ToSignal(GetTree().CreateTimer(0.8), SceneTreeTimer.SignalName.Timeout);

        // Growing footprints, synced to the travel.
        List<Node2D> prints = DrawTrail(level, false);
        // Each print fades in over 0.06 s with a step sound; the camera pan gets the same total,
        // at least 0.6 s, so 20 prints pan in 1.2 s and camera and prints arrive together.
        Tween trail = CreateTween();
        foreach (Node2D print in prints)
        {
            trail.TweenProperty(print, "modulate:a", 0.85f, 0.06);
            trail.TweenCallback(Callable.From(() => App.I.Audio.Play("step", -14, 0.06f)));
        }
        cam.PanTo(PinPos(level), Math.Max(0.6f, prints.Count * 0.06f));
        await ToSignal(trail, Tween.SignalName.Finished);

        PinState state = Progression.Pin(profile, App.I.Catalog, level);
        MapPin pin = AddPin(level, state);
        pin.DropIn();
        App.I.Audio.Play("stake", 0, 0.06f);
        Fx.Dust(pinLayer, pin.Position, 1.3f);
        // Cleared and saved only after the pin lands, so leaving mid-reveal plays it again on the
        // next visit.
        profile.PendingReveal = 0;
        App.I.SaveProfile();

        // Includes chapter 0, so the first chapter's intro plays here when level 2 opens it
        // unannounced.
        if (chapter >= 0)
        {
            await ToSignal(GetTree().CreateTimer(0.9), SceneTreeTimer.SignalName.Timeout);
            await ChapterArrives(chapter);
        }
        revealing = false;
        // Runs here rather than from _Ready, which only defers interludes when no reveal is
        // pending.
        ShowPendingInterludes();
    }

    /// <summary>
    /// Hides the HUD and plays the chronicle from the given beat; the finish callback clears
    /// chroniclePlaying, which releases any waiting achievement queue.
    /// </summary>
    public void PlayChronicle(Chronicle.Beat from = Chronicle.Beat.Title)
    {
        chroniclePlaying = true;
        hudRoot.Visible = false;
        Vector2 returnTo = cam.Position;
        float zoom = cam.ZoomLevel;
        // Read before playing, so the finish callback knows whether this was the first showing.
        bool firstTime = !profile.Flags.Contains("chronicle");
        Chronicle.Play(hud, this, cam, map, profile, from, () =>
        {
            chroniclePlaying = false;
            if (firstTime)
            {
                // Reload the map so the room bar shows the Chronicle.
                App.I.Router.Go("res://scenes/WorldMap.tscn");
            }
            else
            {
                hudRoot.Visible = true;
                cam.ZoomTo(returnTo, zoom, 0.8f);
            }
        });
    }

    /// <summary>
    /// Consumes App.PendingStory, zeroing it first so the interludes play once, and shows every
    /// interlude whose After equals it. With PendingStory 0 only interludes whose After is 0 match.
    /// </summary>
    private void ShowPendingInterludes()
    {
        int won = App.I.PendingStory;
        App.I.PendingStory = 0;
        var pending = App.I.Story.Interludes.Where(i => i.After == won).ToList();
        if (pending.Count == 0)
        {
            return;
        }
        App.I.Audio.Music("battle_07", 1.5f);
        // Chains the cards: each close calls Next with the following index, each card's flag is
        // saved before it shows, and the map music returns after the last.
        void Next(int k)
        {
            if (k >= pending.Count)
            {
                App.I.Audio.Music("map", 1.5f);
                return;
            }
            profile.Flags.Add($"story:{pending[k].After}");
            App.I.SaveProfile();
            VillainCard.Show(hud, pending[k], () => Next(k + 1), false);
        }
        Next(0);
    }

    // ------------------------------------------------------------- the HUD

    private void BuildHud()
    {
        // Layer 10 draws the HUD over the world map.
        hud = new CanvasLayer { Layer = 10 };
        AddChild(hud);

        // Ignores the mouse so clicks on empty HUD space fall through to the map.
        var root = new Control { Theme = UiKit.Theme, MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        hud.AddChild(root);
        hudRoot = root;

        MarginContainer margins = SafeArea.Container(GetViewport(), 14f);
        root.AddChild(margins);
        var layout = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        margins.AddChild(layout);

        // Top bar: points, gems.
        PanelContainer top = UiKit.Panel(PanelStyle.Dark);
        top.MouseFilter = Control.MouseFilterEnum.Ignore;
        HBoxContainer topRow = UiKit.HBox(22);
        // The out parameters set the labels UpdateHud writes, so UpdateHud is only called after
        // these lines run.
        topRow.AddChild(UiKit.Counter("star", "0", out upgradePoints, color: UiKit.Gold));
        topRow.AddChild(UiKit.Counter("gem", "0", out gems, color: UiKit.Gem));
        if (profile.Difficulty == Difficulty.Expert)
        {
            topRow.AddChild(UiKit.ExpertBadge(22));
        }
        // The crest is chosen once here, so a newly earned higher achievement shows only when the
        // HUD is built again.
        if (Achievements.Highest(profile) is { } honour)
        {
            var honourButton = new Button
            {
                Flat = true, CustomMinimumSize = new Vector2(280, UiKit.Touch(54)),
                TooltipText = $"View {Achievements.Title(honour)}",
                FocusMode = Control.FocusModeEnum.All
            };
            honourButton.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
            honourButton.AddThemeStyleboxOverride("hover", UiKit.Flat(new Color(1, .8f, .4f, .08f), new Color(1, .8f, .4f, .3f), 1, 8));
            honourButton.AddThemeStyleboxOverride("pressed", UiKit.Flat(new Color(1, .8f, .4f, .12f), UiKit.Gold, 1, 8));
            honourButton.AddThemeStyleboxOverride("focus", UiKit.Flat(Colors.Transparent, UiKit.Gold, 2, 8));
            Control crest = AchievementCrest.Badge(honour, profile.Difficulty);
            crest.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            honourButton.AddChild(crest);
            honourButton.Pressed += () => AchievementScreen.Show(hud, profile, honour, UpdateHud, false);
            topRow.AddChild(honourButton);
        }
        top.AddChild(topRow);
        layout.AddChild(top);

        // Settings cog in the bottom-left corner.
        var left = UiKit.VBox(10);
        // Anchored bottom-left and growing upwards, so extra buttons stack above the cog.
        left.SetAnchorsPreset(Control.LayoutPreset.BottomLeft, keepOffsets: false);
        left.GrowVertical = Control.GrowDirection.Begin;
        left.AddChild(UiKit.IconButton("gear", 88, ButtonStyle.Wood, ToggleSettings, "Settings", false, true));
        layout.AddChild(left);
        blockers.Add(left);

        var bar = UiKit.HBox(12);
        // Anchored bottom-right and growing left and up, so the bar keeps its corner as buttons
        // are added.
        bar.SetAnchorsPreset(Control.LayoutPreset.BottomRight, keepOffsets: false);
        bar.GrowHorizontal = Control.GrowDirection.Begin;
        bar.GrowVertical = Control.GrowDirection.Begin;
        bar.AddChild(RoomButton("room_heroes", "Heroes", () => new HeroesRoom()));
        bar.AddChild(RoomButton("room_upgrades", "Upgrades", () => new UpgradesRoom()));
        bar.AddChild(RoomButton("room_alchemist", "Alchemist", () => new ShopRoom()));
        bar.AddChild(RoomButton("room_scrolls", "Sage Scrolls", () => new EncyclopediaRoom()));
        // The Chronicle joins the bar, first in line, once it has been read
        // or the last map is won.
        if (profile.Flags.Contains("chronicle") || Progression.IsCompleted(profile, App.I.Catalog.Levels.Count))
        {
            var chronicle = UiKit.VBox(2, BoxContainer.AlignmentMode.Center);
            chronicle.AddChild(UiKit.IconButton("room_chronicle", 96, ButtonStyle.Gold,
                () => PlayChronicle(Chronicle.Beat.Title), "Chronicle"));
            chronicle.AddChild(UiKit.HudLabel("Chronicle", 20));
            bar.AddChild(chronicle);
            // Moved to index 0 so it sits first in the bar.
            bar.MoveChild(chronicle, 0);
        }
        layout.AddChild(bar);
        // The three bars become blockers for hover, taps and touch panning.
        blockers.Add(bar);
        blockers.Add(top);
        UpdateHud();
    }

    /// <summary>
    /// The factory builds a fresh room on every press. The badge is a red "!" circle on the
    /// button's top-right corner, hidden until UpdateHud shows it, and stored under the label.
    /// </summary>
    private Control RoomButton(string icon, string label, Func<RoomPanel> make)
    {
        var holder = UiKit.VBox(2, BoxContainer.AlignmentMode.Center);
        var btn = UiKit.IconButton(icon, 96, ButtonStyle.Wood, () => OpenRoom(make()), label);
        holder.AddChild(btn);
        holder.AddChild(UiKit.HudLabel(label, 20));
        // Unseen-content badge.
        var badge = new Panel { MouseFilter = Control.MouseFilterEnum.Ignore, Size = new Vector2(30, 30),
            Position = new Vector2(btn.CustomMinimumSize.X - 26, -4), Visible = false };
        badge.AddThemeStyleboxOverride("panel", UiKit.Flat(UiKit.Red, UiKit.Ink, 3, 15));
        Label exl = UiKit.Label("!", 22, UiKit.Cream, UiKit.HeavyFont);
        exl.HorizontalAlignment = HorizontalAlignment.Center;
        exl.VerticalAlignment = VerticalAlignment.Center;
        exl.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        badge.AddChild(exl);
        btn.AddChild(badge);
        badges[label] = badge;
        return holder;
    }

    private void UpdateHud()
    {
        // Shows a message in place of the count once every upgrade is mastered.
        upgradePoints.Text = Progression.AllUpgradesMastered(profile, App.I.Catalog)
            ? "All upgrades mastered"
            : Progression.UpgradePointsAvailable(profile, App.I.Catalog).ToString();
        gems.Text = UiKit.Thousands(profile.Gems);

        // Upgrades gets a badge when any line can be bought; Heroes when a new hero exists or an
        // unlocked hero has training points. Alchemist and Sage Scrolls are always off.
        badges["Upgrades"].Visible = App.I.Catalog.UpgradeLines.Any(l =>
            Progression.CanBuyUpgrade(profile, App.I.Catalog, l.Id));
        badges["Heroes"].Visible = profile.NewHeroes.Count > 0
            || profile.Heroes.Any(h => Progression.TrainingPointsAvailable(h.Value) > 0
                && App.I.Catalog.Heroes.TryGetValue(h.Key, out var hd) && Progression.IsHeroUnlocked(profile, hd));
        badges["Alchemist"].Visible = false;
        badges["Sage Scrolls"].Visible = false;
    }

    // ------------------------------------------------------------------ input

    public void Back() => ToggleSettings();

    /// <summary>
    /// Opens the settings panel with a Main Menu button that leaves the save slot and routes to the
    /// home scene.
    /// </summary>
    private void ToggleSettings()
    {
        SettingsPanel.Open(hud, UiKit.Button("Main Menu", ButtonStyle.Red, new Vector2(220, 68), () =>
        {
            App.I.LeaveSlot();
            App.I.Router.Go("res://scenes/Home.tscn");
        }, 26));
    }

    /// <summary>
    /// When no slot is active, this profile becomes the active slot, at least slot 0, so rooms have
    /// a live profile to change. On close the HUD and pins are rebuilt, since points, heroes or
    /// purchases may have changed.
    /// </summary>
    private void OpenRoom(RoomPanel room)
    {
        if (App.I.Profile == null)
        {
            App.I.StartSlot(Math.Max(0, App.I.Slot), profile);   // A dev shot skipped the title screen.
        }
        room.Closed += () =>
        {
            UpdateHud();
            RefreshPins();
        };
        hud.AddChild(room);
    }

    public override void _UnhandledInput(InputEvent ev)
    {
        // Hover runs even while a modal is open, so UpdateHover can clear the highlight and
        // cursor.
        if (ev is InputEventMouseMotion motion)
        {
            UpdateHover(motion.Position);
        }
        if (GetTree().GetNodesInGroup("modal").Count > 0)
        {
            return;
        }
        // Arrow and accept keys are handled before the camera sees the event.
        if (KeyboardPin(ev))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        // Touches on the HUD bars don't pan the map.
        if (ev is InputEventScreenTouch touch && touch.Pressed && blockers.Any(b => b.Visible && b.GetGlobalRect().HasPoint(touch.Position)))
        {
            return;
        }
        // Everything else, such as drags and zooms, goes to the camera.
        if (cam.HandleInput(ev))
        {
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>Left and right step through the open pins; accept opens the chosen one.</summary>
    private bool KeyboardPin(InputEvent ev)
    {
        // Skipped while any control has focus, so arrow keys still move between HUD and panel
        // buttons.
        if (revealing || GetViewport().GuiGetFocusOwner() != null)
        {
            return false;
        }
        int step = ev.IsActionPressed("ui_right") ? 1 : ev.IsActionPressed("ui_left") ? -1 : 0;
        if (step != 0)
        {
            // Candidates are pins in any state but Revealed, in level order.
            List<MapPin> open = pins.Values.Where(p => p.State != PinState.Revealed).OrderBy(p => p.Level).ToList();
            if (open.Count == 0)
            {
                return false;
            }
            // With nothing highlighted, the first press picks the first Locked pin, or the last
            // candidate when none is Locked; afterwards the index is clamped, so Left on the first
            // pin stays there.
            int at = hovered == null ? -1 : open.IndexOf(hovered);
            MapPin next = at < 0 ? open.FirstOrDefault(p => p.State == PinState.Locked) ?? open[^1]
                : open[Math.Clamp(at + step, 0, open.Count - 1)];
            hovered?.SetHover(false);
            hovered = next;
            hovered.SetHover(true);
            cam.PanTo(hovered.Position, 0.4f);
            App.I.Audio.Play("click", 0, 0.06f);
            return true;
        }
        if (ev.IsActionPressed("ui_accept") && hovered != null && hovered.State != PinState.Revealed)
        {
            OpenLevel(hovered.Level);
            return true;
        }
        return false;
    }

    /// <summary>Live pin highlight and cursor under the mouse.</summary>
    private void UpdateHover(Vector2 screen)
    {
        // No pin counts as hovered during a reveal, under a modal or over a HUD bar; the cursor
        // turns to a hand only over pins that can be opened.
        MapPin? pin = revealing || GetTree().GetNodesInGroup("modal").Count > 0 ||
                      blockers.Any(b => b.Visible && b.GetGlobalRect().HasPoint(screen)) ? null : PinAt(cam.ScreenToWorld(screen));
        if (pin == hovered)
        {
            return;
        }
        hovered?.SetHover(false);
        hovered = pin;
        hovered?.SetHover(true);
        Input.SetDefaultCursorShape(pin != null && pin.State != PinState.Revealed ? Input.CursorShape.PointingHand : Input.CursorShape.Arrow);
    }

    /// <summary>
    /// The hand cursor is process-wide, so it is reset when the scene leaves.
    /// </summary>
    public override void _ExitTree() => Input.SetDefaultCursorShape(Input.CursorShape.Arrow);

    /// <summary>
    /// Sound feedback on press-down only: an error sound for Revealed pins, a book sound for the
    /// rest. Opening happens on tap.
    /// </summary>
    private void OnPinPress(Vector2 world, Vector2 screen)
    {
        if (revealing || blockers.Any(b => b.Visible && b.GetGlobalRect().HasPoint(screen)))
        {
            return;
        }
        MapPin? pin = PinAt(world);
        if (pin != null)
        {
            App.I.Audio.Play(pin.State == PinState.Revealed ? "error" : "book_close", 0, 0.06f);
        }
    }

    /// <summary>
    /// Revealed pins only wiggle; every other visible pin opens its level panel.
    /// </summary>
    private void OnTap(Vector2 world, Vector2 screen)
    {
        if (revealing || blockers.Any(b => b.Visible && b.GetGlobalRect().HasPoint(screen)))
        {
            return;
        }
        MapPin? pin = PinAt(world);
        if (pin == null)
        {
            return;
        }
        if (pin.State == PinState.Revealed)
        {
            pin.Wiggle();
            return;
        }
        OpenLevel(pin.Level);
    }

    /// <summary>
    /// Builds the level panel: a header, mission tabs when the level has challenges, the mission
    /// details and a footer with hero, owned charms and the Battle button. The store gate is
    /// checked first and again on every tab and on Battle.
    /// </summary>
    private void OpenLevel(int levelIndex)
    {
        if (!App.I.Store.CanPlay(levelIndex, Mission.Campaign))
        {
            FullGamePanel.Show(hud);
            return;
        }
        DataCatalog catalog = App.I.Catalog;
        LevelDef? level = catalog.Level(levelIndex);
        if (level == null)
        {
            return;
        }
        LevelProgress progress = profile.Level(levelIndex);
        Modal m = Modal.Create(hud, null, PanelStyle.Parchment, 820f, true, true);
        VBoxContainer col = UiKit.VBox(0);
        Label head = UiKit.Label($"Map {level.Index} · {level.Subtitle}", 24, UiKit.Brown, UiKit.HeavyFont, align: HorizontalAlignment.Center);
        col.AddChild(head);
        if (profile.Difficulty == Difficulty.Expert)
        {
            PanelContainer badge = UiKit.ExpertBadge(20);
            badge.Position = new Vector2(-15, -10);
            head.AddChild(badge);
        }
        col.AddChild(UiKit.Title(level.Name, 50));
        m.Content.AddChild(col);

        // Preselects the mission NextMission suggests, falling back to Campaign when the store
        // does not allow it.
        Mission mission = Progression.NextMission(profile, catalog, levelIndex);
        if (!App.I.Store.CanPlay(levelIndex, mission))
        {
            mission = Mission.Campaign;
        }
        var tabs = UiKit.HBox(26, BoxContainer.AlignmentMode.Center);
        var body = UiKit.VBox(14);
        Dictionary<Mission, Button> tabButtons = new();
        if (level.HasChallenges())
        {
            foreach (Mission tab in new[] { Mission.Campaign, Mission.Heroic, Mission.Onslaught })
            {
                bool open = Progression.IsMissionOpen(profile, catalog, levelIndex, tab);
                // Campaign only shows a check mark once it is won with 3 stars; challenges need
                // only the win.
                bool won = Progression.IsMissionWon(profile, levelIndex, tab) && (tab != Mission.Campaign || progress.Stars >= 3);
                var button = UiKit.Button(Missions.Name(tab), ButtonStyle.Stone, new Vector2(210, 60), () =>
                {
                    // Checked again at press time, so a tab that was closed when the panel opened
                    // is still refused.
                    if (!App.I.Store.CanPlay(levelIndex, tab))
                    {
                        FullGamePanel.Show(hud);
                        return;
                    }
                    if (Progression.IsMissionOpen(profile, catalog, levelIndex, tab))
                    {
                        Switch(tab);
                    }
                    else
                    {
                        App.I.Audio.Play("error", 0, 0.06f);
                    }
                });
                // Tooltip priority: store lock, then the map that must be completed to unlock
                // challenges, then the Heroic rule of 3 stars, then the Onslaught rule of a Heroic
                // win. Open tabs get no tooltip.
                button.TooltipText = !App.I.Store.CanPlay(levelIndex, tab) ? "Included with the full-game unlock" :
                    !Progression.IsCompleted(profile, Missions.UnlockAfterLevel(levelIndex)) ? $"Complete map {Missions.UnlockAfterLevel(levelIndex)} first" :
                    open ? "" : tab == Mission.Heroic ? "Earn 3 stars on this map first" : "Win the Heroic challenge first";
                var stamp = UiKit.Icon("mission_" + Missions.Name(tab).ToLowerInvariant(), 74);
                stamp.Position = new Vector2(-14, -7);
                if (!open)
                {
                    // Closed tabs get a greyed, dimmed stamp with a padlock.
                    var mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/skill_state.gdshader") };
                    mat.SetShaderParameter("grey", 0.9f);
                    mat.SetShaderParameter("dim", 0.25f);
                    stamp.Material = mat;
                    var padlock = UiKit.Icon("lock", 30);
                    padlock.Position = new Vector2(22, 22);
                    stamp.AddChild(padlock);
                }
                button.AddChild(stamp);
                if (won)
                {
                    var check = UiKit.Icon("check", 30);
                    check.Position = new Vector2(186, -8);
                    button.AddChild(check);
                }
                tabButtons[tab] = button;
                tabs.AddChild(button);
            }
            m.Content.AddChild(tabs);
        }
        m.Content.AddChild(body);

        // Selecting a tab restyles every tab, Gold for the chosen one, widens each stylebox's left
        // margin to 62 to clear the stamp, then rebuilds the body from the mission's version of
        // the level. Tab closures call it though it is declared after them.
        void Switch(Mission mi)
        {
            mission = mi;
            foreach ((Mission tab, Button button) in tabButtons)
            {
                UiKit.StyleButton(button, tab == mi ? ButtonStyle.Gold : ButtonStyle.Stone, 22, 24);
                foreach (string state in new[] { "normal", "hover", "pressed", "disabled" })
                {
                    if (button.GetThemeStylebox(state) is StyleBoxFlat box)
                    {
                        box.ContentMarginLeft = 62;
                    }
                }
            }
            foreach (Node child in body.GetChildren())
            {
                child.QueueFree();
            }
            FillMission(body, Missions.Build(level, mi, catalog), mi, levelIndex, progress);
        }
        // Fills the body the first time; with no tabs the dictionary is empty and only the body is
        // filled.
        Switch(mission);

        var footer = UiKit.HBox(18, BoxContainer.AlignmentMode.Center);
        if (catalog.Heroes.TryGetValue(profile.SelectedHero, out var hero))
        {
            var heroButton = UiKit.IconButton(hero.Id, 92, ButtonStyle.Wood, () =>
            {
                // The panel closes before the Heroes room opens, so the room is not stacked under
                // it.
                m.Close();
                OpenRoom(new HeroesRoom());
            }, "Change hero", true, false);
            footer.AddChild(heroButton);
            var heroInfo = UiKit.VBox(0);
            heroInfo.AddChild(UiKit.Label(hero.Name, 26, UiKit.Ink, UiKit.HeavyFont));
            heroInfo.AddChild(UiKit.Label($"Level {Progression.HeroLevel(profile.Hero(hero.Id).Xp)}", 20, UiKit.Brown));
            footer.AddChild(heroInfo);
        }
        var charms = UiKit.HBox(4);
        foreach (ConsumableDef charm in catalog.Consumables)
        {
            // Charms the profile does not own are left out.
            int owned = Progression.Owned(profile, charm.Id);
            if (owned <= 0)
            {
                continue;
            }
            var slot = UiKit.Icon(charm.Id, 44);
            var qty = UiKit.HudLabel(owned.ToString(), 18, UiKit.Gold);
            qty.Position = new Vector2(26, 22);
            slot.AddChild(qty);
            charms.AddChild(slot);
        }
        footer.AddChild(charms);
        footer.AddChild(UiKit.Spacer(20, 0, false));
        var battle = UiKit.Button("Battle!", ButtonStyle.Gold, new Vector2(260, 84), () =>
        {
            // Uses the mission selected at press time, which Switch updates.
            if (!App.I.Store.CanPlay(levelIndex, mission))
            {
                FullGamePanel.Show(hud);
                return;
            }
            App.I.PendingLevel = levelIndex;
            App.I.PendingMission = mission;
            // Same as OpenRoom: a dev run without an active slot makes this profile the slot
            // before the battle scene loads.
            if (App.I.Profile == null)
            {
                App.I.StartSlot(Math.Max(0, App.I.Slot), profile);
            }
            App.I.Router.Go("res://scenes/Battle.tscn");
        }, 38, "battle_start");
        battle.AddThemeFontOverride("font", UiKit.TitleBlackFont);
        footer.AddChild(battle);
        m.Content.AddChild(footer);
    }

    /// <summary>
    /// Fills the panel body for one mission from def, the mission's version of the level: stars for
    /// Campaign, or won status and gem reward for a challenge, then description, withheld tower,
    /// facts and enemy lineup.
    /// </summary>
    private void FillMission(VBoxContainer body, LevelDef def, Mission mission, int levelIndex, LevelProgress progress)
    {
        if (mission == Mission.Campaign)
        {
            var stars = UiKit.HBox(6, BoxContainer.AlignmentMode.Center);
            for (int i = 0; i < 3; i++)
            {
                stars.AddChild(UiKit.Icon(i < progress.Stars ? "star" : "star_empty", 48));
            }
            body.AddChild(stars);
        }
        else
        {
            bool won = Progression.IsMissionWon(profile, levelIndex, mission);
            // The gem reward shown depends on whether the first win is still to come.
            int purse = Progression.MissionGems(mission, first: !won);
            var tally = UiKit.HBox(10, BoxContainer.AlignmentMode.Center);
            tally.AddChild(UiKit.Label(won ? "✓ Won" : "Not yet won", 24, won ? UiKit.Green : UiKit.Brown, UiKit.HeavyFont, outline: 4, outlineColor: won ? UiKit.Ink : Colors.Transparent));
            tally.AddChild(UiKit.Label("·", 24, UiKit.Brown, UiKit.HeavyFont));
            tally.AddChild(UiKit.Icon("gem", 32));
            tally.AddChild(UiKit.Label(won ? $"{purse} per win" : $"{purse} for the first win", 22, UiKit.Brown, UiKit.HeavyFont));
            body.AddChild(tally);
        }
        // Wrapped description, given a width so it can wrap.
        Label desc = UiKit.Label(def.Description, 24, align: HorizontalAlignment.Center);
        desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        desc.CustomMinimumSize = new Vector2(720, 0);
        body.AddChild(desc);
        // A tower the mission withholds is named as unavailable.
        string? lost = App.I.Catalog.Level(levelIndex).Towers.Except(def.Towers).SingleOrDefault();
        if (lost != null)
        {
            var withheld = UiKit.HBox(8, BoxContainer.AlignmentMode.Center);
            withheld.AddChild(UiKit.Icon("lock", 28));
            withheld.AddChild(UiKit.Label(App.I.Catalog.Towers[lost].Name + " unavailable", 22, UiKit.Red, UiKit.HeavyFont));
            body.AddChild(withheld);
        }
        var facts = UiKit.HBox(26, BoxContainer.AlignmentMode.Center);
        // Onslaught counts assault stages; the other missions count waves.
        facts.AddChild(Fact("wave", mission == Mission.Onslaught ? $"{def.AssaultStages.Count}-stage assault" : $"{def.Waves.Count} waves"));
        facts.AddChild(Fact("heart", $"{def.Lives} lives"));
        facts.AddChild(Fact("coin", $"{def.StartGold} gold"));
        body.AddChild(facts);
        // Distinct enemy ids across all waves at the profile's difficulty, in the order they first
        // appear.
        List<string> enemies = def.Waves.SelectMany(w => w.SpawnsFor(profile.Difficulty)).Select(s => s.Enemy).Distinct().ToList();
        var lineup = UiKit.HBox(10, BoxContainer.AlignmentMode.Center);
        Label who = UiKit.Label("Enemies:", 22, UiKit.Brown, UiKit.HeavyFont);
        who.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        lineup.AddChild(who);
        var portraits = new HFlowContainer();
        portraits.Alignment = FlowContainer.AlignmentMode.Center;
        portraits.CustomMinimumSize = new Vector2(620, 0);
        portraits.AddThemeConstantOverride("h_separation", 8);
        portraits.AddThemeConstantOverride("v_separation", 4);
        // More than 10 enemies shrink portraits from 56 to 44.
        int size = enemies.Count > 10 ? 44 : 56;
        foreach (string enemy in enemies)
        {
            var pic = UiKit.Picture(enemy, size);
            if (!Progression.IsSeen(profile, "enemy:" + enemy))
            {
                // Enemies not yet seen show as dark silhouettes.
                pic.Modulate = new Color(0.1f, 0.08f, 0.08f, 1);
            }
            portraits.AddChild(pic);
        }
        lineup.AddChild(portraits);
        body.AddChild(lineup);
    }

    /// <summary>
    /// One icon-and-label row for the facts line.
    /// </summary>
    private static HBoxContainer Fact(string icon, string text)
    {
        var box = UiKit.HBox(6);
        box.AddChild(UiKit.Icon(icon, 36));
        box.AddChild(UiKit.Label(text, 24, UiKit.Ink, UiKit.HeavyFont));
        return box;
    }
}
