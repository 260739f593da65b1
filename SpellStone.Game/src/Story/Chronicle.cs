/*
 * Plays the closing war sequence as a full-screen modal control. Play builds it and starts Run,
 * which awaits each beat in enum order from the requested one: the title card, the chapters over
 * the map, the epilogue over the dawn art, the war record, the heroes and the credits. The beats
 * share the content layer, which Clear fades and frees between them. Beneath it sit the dawn, dim
 * and black layers, whose opacity each beat adjusts. Timing goes through Wait, which a click or
 * accept press cuts short through the hurry flag, and through Continue, which blocks on the
 * proceed task until its button is pressed. Skip sets skipAll, so the remaining beats are passed
 * over and the credits roll almost at once; the closing button then fades the control, switches
 * music, calls onDone and frees it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using SpellStone.Game.Battle;
using SpellStone.Game.Ui;
using SpellStone.Meta;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Story;

/// <summary>
/// The closing chronicle of the war: the title card, the chapters read over the map,
/// the dawn and the epilogue, the war record, the heroes and the credits.
/// </summary>
public partial class Chronicle : Control
{
    /// <summary>
    /// Added to the profile's gems the first time the chronicle plays, and shown on the closing
    /// screen.
    /// </summary>
    public const int FinalGiftGems = 250;
    /// <summary>
    /// Run compares the starting beat with `from &lt;= Beat.X`, so the member order is the play
    /// order, and a later starting beat drops every earlier one.
    /// </summary>
    public enum Beat { Title, Chapters, Epilogue, Record, Heroes, Credits }
    /// <summary>
    /// ChapterPanel indexes this by chapter position whenever no kicker is passed, so it covers
    /// chapter indexes 0 through 7.
    /// </summary>
    public static readonly string[] Numerals = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII" };

    private Node2D map;
    private PanZoomCamera cam;
    private WorldMapDef def;
    private Profile profile;
    private Action onDone;
    /// <summary>
    /// hurry is set by a click, the accept action or Skip, and only ends the Wait in progress.
    /// skipAll is set only by Skip and is never cleared; the beat checks, the chapter loop,
    /// Continue and the credit roll all read it.
    /// </summary>
    private bool hurry, skipAll;
    /// <summary>
    /// Holds the pending Continue or closing-button completion, and is null between them. Skip
    /// resolves it so that a waiting Continue returns.
    /// </summary>
    private TaskCompletionSource proceed;
    private ColorRect black, dim;
    private Control dawn, content;
    private Button skip;
    /// <summary>
    /// Non-zero only on the run that granted the gems; the closing screen shows the gem line only
    /// then.
    /// </summary>
    private int gift;
    /// <summary>
    /// Seconds accumulated in _Process. It drives the heroes' hops and the dawn's slow breathing.
    /// </summary>
    private float clock;
    /// <summary>
    /// Each hero stage built by Heroes, with its phase offset. _Process bounces the first child of
    /// each one, and Heroes empties the list when it ends.
    /// </summary>
    private readonly List<(Control Node, float Phase)> cheering = new();
    /// <summary>
    /// Read when each piece is built, so positions and sizes computed from it are fixed at that
    /// moment.
    /// </summary>
    private Vector2 Screen => GetViewportRect().Size;

    /// <summary>
    /// Creates the chronicle, fills its fields, anchors it to the whole HUD and tags it "modal". It
    /// then starts Run without awaiting it, so the call returns at once while the sequence plays
    /// on. ProcessMode Always keeps it running even when the tree is paused.
    /// </summary>
    public static Chronicle Play(CanvasLayer hud, Node2D map, PanZoomCamera cam, WorldMapDef def,
        Profile profile, Beat from = Beat.Title, Action onDone = null)
    {
        var c = new Chronicle
        {
            map = map, cam = cam, def = def, profile = profile, onDone = onDone,
            Name = nameof(Chronicle), ProcessMode = ProcessModeEnum.Always,
        };
        c.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        c.Theme = UiKit.Theme;
        c.AddToGroup("modal");
        hud.AddChild(c);
        c.Run(from);
        return c;
    }

    /// <summary>
    /// Children draw in the order they are added: dawn, dim, black, content, then Skip. The black
    /// curtain therefore hides the dawn art and the map until it is faded, while the content and
    /// the Skip button stay above all the tinting layers.
    /// </summary>
    private async void Run(Beat from)
    {
        // Stops mouse events from reaching the map beneath and routes presses that land on no
        // button to _GuiInput.
        MouseFilter = MouseFilterEnum.Stop;
        // The gift is given only the first time the chronicle is played.
        if (profile.Flags.Add("chronicle"))
        {
            gift = FinalGiftGems;
            profile.Gems += gift;
            App.I.SaveProfile();
        }
        App.I.Audio.Music("home", 2.0f);

        dawn = BuildDawn();
        dawn.Modulate = Colors.Transparent;
        AddChild(dawn);
        dim = new ColorRect { Color = new Color(0.03f, 0.02f, 0.05f, 0f), MouseFilter = MouseFilterEnum.Ignore };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);
        black = new ColorRect { Color = Colors.Black, MouseFilter = MouseFilterEnum.Ignore };
        black.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(black);
        content = new Control { MouseFilter = MouseFilterEnum.Ignore };
        content.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(content);

        // Setting both flags and resolving proceed makes any Wait or Continue in progress return
        // at once, and the beat checks then pass over everything up to the credits.
        skip = UiKit.Button("Skip", ButtonStyle.Stone, new Vector2(150, 60),
            () => { skipAll = true; hurry = true; proceed?.TrySetResult(); }, fontSize: 24);
        skip.SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight);
        // Placed 170 px in from the right edge of the screen width and 18 px down.
        skip.Position = new Vector2(Screen.X - 170, 18);
        skip.Modulate = new Color(1, 1, 1, 0.75f);
        AddChild(skip);

        // For example, starting at Beat.Record skips the title, chapters and epilogue; the else
        // branch then shows the dawn almost instantly, so the record sits over the key art.
        if (from <= Beat.Title && !skipAll) await TitleCard();
        if (from <= Beat.Chapters && !skipAll) await Chapters();
        // The else branch also runs when Skip was pressed before the epilogue, so the credits
        // still play over the dawn.
        if (from <= Beat.Epilogue && !skipAll) await Epilogue();
        else Fade(dawn, 0.01f);        // The dawn, when we come here from the record.
        // Only the chapters fade the curtain, so a start at the epilogue or later, or a skip,
        // would leave it opaque and hide every later beat; this clears it on every path.
        black.Color = Colors.Black with { A = 0 };
        if (from <= Beat.Record && !skipAll) await Record();
        if (from <= Beat.Heroes && !skipAll) await Heroes();
        // Skip is hidden because nothing follows the credits. The credits still read skipAll and
        // roll in a hundredth of a second when it is set.
        skip.Visible = false;
        await Credits();
    }

    /// <summary>
    /// Children ignore the mouse, so a press anywhere except on a button lands here. It speeds up
    /// the current wait and consumes the event.
    /// </summary>
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.Pressed) { hurry = true; AcceptEvent(); }
    }

    /// <summary>
    /// The keyboard counterpart of a click: only the accept action hurries a wait, and it is marked
    /// handled so nothing else reacts to it.
    /// </summary>
    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (!e.IsActionPressed("ui_accept")) return;
        hurry = true;
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Each hero figure hops to y = -|sin(clock·3.2 + phase)|·16, between 0 and 16 px up, once
    /// about every 0.98 s (π/3.2). Stages that were freed or have no child are skipped. The dawn
    /// scales between 1.02 and 1.06 over roughly 90 s (2π/0.07) around its centre pivot, and never
    /// drops below 1.02.
    /// </summary>
    public override void _Process(double delta)
    {
        clock += (float)delta;
        foreach (var (node, phase) in cheering)
        {
            if (!GodotObject.IsInstanceValid(node) || node.GetChildCount() == 0) continue;
            if (node.GetChild(0) is not Control hero) continue;
            hero.Position = new Vector2(0, -MathF.Abs(MathF.Sin(clock * 3.2f + phase)) * 16);
        }
        if (dawn != null) dawn.Scale = Vector2.One * (1.02f + 0.04f * (0.5f + 0.5f * MathF.Sin(clock * 0.07f)));
    }

    /// <summary>
    /// Counts real frame deltas and returns once the time has passed, hurry is set or the control
    /// has left the tree. hurry is cleared at the start so an earlier press does not cancel this
    /// wait, and at the end so this wait's press does not leak into the next one.
    /// </summary>
    private async Task Wait(float seconds)
    {
        hurry = false;
        var t = 0f;
        while (t < seconds && !hurry && IsInsideTree())
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            t += (float)GetProcessDeltaTime();
        }
        hurry = false;
    }

    /// <summary>
    /// Adds a centred gold button under the given parent and awaits its press. If Skip has already
    /// been pressed, the button is shown but not awaited. proceed is reset to null afterwards so
    /// Skip has nothing to resolve.
    /// </summary>
    private async Task Continue(Control parent, string text = "Continue")
    {
        proceed = new TaskCompletionSource();
        var row = UiKit.HBox(0, BoxContainer.AlignmentMode.Center);
        var b = UiKit.Button(text, ButtonStyle.Gold, new(260, 70),
            () => proceed.TrySetResult(), fontSize: 30);
        row.AddChild(b);
        parent.AddChild(row);
        UiKit.PopIn(b, 0.2f, 0.45f);
        if (!skipAll) await proceed.Task;
        proceed = null;
    }

    /// <summary>
    /// Tweens only the alpha of modulate to `to`; the tween is created on the node itself, so it
    /// stops when the node is freed.
    /// </summary>
    private static void Fade(CanvasItem node, float seconds, float to = 1.0f)
        => node.CreateTween().TweenProperty(node, "modulate:a", to, seconds);

    /// <summary>Fades the content out and discards it, ready for the next beat.</summary>
    private async Task Clear(float seconds = 0.5f)
    {
        var old = content.GetChildren().OfType<CanvasItem>().ToList();
        foreach (var n in old) Fade(n, seconds, 0);
        await Wait(seconds);
        foreach (var n in old) n.QueueFree();
    }

    // --- 1. The title card --------------------------------------------------------------

    private async Task TitleCard()
    {
        // Built inside content, so the Clear below removes it.
        var col = Centered(10);
        col.AddChild(UiKit.Label("A CHRONICLE OF THE REALM", 24, new Color(0.85f, 0.70f, 0.45f), font: UiKit.HeavyFont,
            align: HorizontalAlignment.Center));
        col.AddChild(UiKit.Title("The War of " + App.I.Story.VillainTitle, 64));
        var mark = UiKit.Picture("logo_flourish", 70);
        mark.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        col.AddChild(mark);
        col.Modulate = Colors.Transparent;
        // The card fades in over 1.2 s and the whole card holds for 3.6 s before its 0.8 s fade
        // out, unless a click shortens the hold.
        Fade(col, 1.2f);
        App.I.Audio.Play("horn", -4, 0.06f);
        await Wait(3.6f);
        await Clear(0.8f);
    }

    /// <summary>
    /// A full-screen vertical box inside content that centres its rows. It ignores the mouse so
    /// that clicks still reach _GuiInput.
    /// </summary>
    private VBoxContainer Centered(int separation)
    {
        var col = UiKit.VBox(separation, BoxContainer.AlignmentMode.Center);
        col.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        col.MouseFilter = MouseFilterEnum.Ignore;
        content.AddChild(col);
        return col;
    }

    // --- 2. The chapters ----------------------------------------------------------------

    private async Task Chapters()
    {
        var story = App.I.Story;
        // Lifting the curtain over 1.2 s reveals the map behind the chapter pages.
        black.CreateTween().TweenProperty(black, "color:a", 0f, 1.2);

        // skipAll ends the loop at the next chapter once Skip is pressed.
        for (var i = 0; i < story.Chapters.Count && !skipAll; i++)
        {
            var ch = story.Chapters[i];
            // The range is inclusive and 1-based: FirstLevel 4 and LastLevel 7 give 4, 5, 6 and 7.
            // Levels past the pin count are dropped so that Pin stays in range.
            var levels = Enumerable.Range(ch.FirstLevel, ch.LastLevel - ch.FirstLevel + 1)
                .Where(l => l <= def.Pins.Count).ToList();
            // The mean of the pins. Max(1, …) keeps an empty chapter from dividing by zero; such a
            // chapter centres on the origin instead.
            var center = levels.Select(Pin).Aggregate(Vector2.Zero, (a, b) => a + b) / Math.Max(1, levels.Count);
            // Each arrival eases a little wider while the chapter is read.
            cam.ZoomTo(center + new Vector2(0, 80), cam.MinZoom * 1.5f, 2.0f).Finished += () =>
            {
                // The IsInsideTree guard keeps the slower drift, from 1.5 to 1.62 times the
                // minimum zoom over 7 s, from starting after the chronicle has been freed.
                if (IsInsideTree()) cam.ZoomTo(center + new Vector2(60, 40), cam.MinZoom * 1.62f, 7.0f);
            };
            // The last chapter is the villain's page: it gets the ember style in ChapterPanel and
            // ends its bursts with the cataclysm sound.
            var final = i == story.Chapters.Count - 1;
            ChapterPanel(content, i, ch, final);

            // The pins of this chapter's levels burst in turn as it is read.
            var tw = CreateTween();
            // With four levels, the bursts fire at 1.6, 1.95, 2.3 and 2.65 s and the final
            // chapter's sound at 3.0 s. Killing the tween after the wait stops bursts that have
            // not fired yet when a click shortens the chapter.
            tw.TweenInterval(1.6);
            foreach (var n in levels)
            {
                var at = Pin(n);
                tw.TweenCallback(Callable.From(() =>
                {
                    Fx.Burst(map, at + new Vector2(0, -50), UiKit.Gold, 22, 220, "spark",
                        0.8f, 0.9f, -40, 180, null, 0.5f);
                    Fx.Burst(map, at + new Vector2(0, -50), new Color(1, 1, 1, 0.8f), 8, 90, "spark",
                        1.2f, 0.6f, 0, 180, null, 0.5f);
                    App.I.Audio.Play("star", -12, 0.06f);
                }));
                tw.TweenInterval(0.35);
            }
            if (final) tw.TweenCallback(Callable.From(() => App.I.Audio.Play("cataclysm", -14, 0.06f)));
            await Wait(7.5f);
            tw.Kill();

            await Clear(0.45f);
        }

        // The cataclysm: a white flash and the dawn takes the whole frame behind it.
        var flash = new ColorRect { Color = new Color(1, 0.97f, 0.88f, 0), MouseFilter = MouseFilterEnum.Ignore };
        flash.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(flash);
        var fade = flash.CreateTween();
        fade.TweenProperty(flash, "color:a", 1f, 0.9);
        // The dawn is switched on only once the flash is opaque, so the change is hidden. The
        // flash is a child of the chronicle, not of content, so it removes itself after fading.
        // Chapters returns without waiting for that fade.
        await ToSignal(fade, Tween.SignalName.Finished);
        dawn.Modulate = Colors.White;
        var clear = flash.CreateTween();
        clear.TweenProperty(flash, "color:a", 0f, 1.6);
        clear.TweenCallback(Callable.From(flash.QueueFree));
    }

    /// <summary>
    /// Levels are numbered from 1, while Pins is indexed from 0.
    /// </summary>
    private Vector2 Pin(int level) => new(def.Pins[level - 1].X, def.Pins[level - 1].Y);

    // --- 3. The dawn and the epilogue ---------------------------------------------------

    /// <summary>
    /// A chapter page that rises into place and types out its text.
    /// Returns the page, its body label and its entrance tween, so a caller can chain onto it.
    /// </summary>
    public static (Control Page, Label Body, Tween Enter) ChapterPanel(
        Control parent, int index, StoryData.Chapter ch, bool final, string text = null, string kicker = null)
    {
        var page = new Control { MouseFilter = MouseFilterEnum.Ignore };
        page.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        parent.AddChild(page);
        var card = final ? new PanelContainer() : UiKit.Panel(PanelStyle.Parchment);
        if (final) card.AddThemeStyleboxOverride("panel", UiKit.Flat(new(0.12f, 0.04f, 0.04f, 0.95f), Smoulder.Ember, 4, 22));
        card.MouseFilter = MouseFilterEnum.Ignore;
        var row = UiKit.HBox(18);
        if (final)
        {
            // The villain's own page carries the villain's likeness.
            var speaker = new Control { CustomMinimumSize = new Vector2(120, 150), ClipContents = true,
                MouseFilter = MouseFilterEnum.Ignore };
            var pic = UiKit.Picture(App.I.Story.VillainEnemy, 260);
            // Puts the point 47% across the picture at x = 60, the middle of the 120 px speaker
            // box, which ClipContents crops to. For a 260 px wide picture: 60 − 122.2 = −62.2.
            pic.Position = new Vector2(60 - pic.CustomMinimumSize.X * 0.47f, -8);
            pic.Modulate = new Color(0.55f, 0.50f, 0.50f);
            speaker.AddChild(pic);
            row.AddChild(speaker);
        }
        var body = UiKit.VBox(4);
        body.CustomMinimumSize = new Vector2(final ? 640 : 760, 0);
        var ink = final ? Smoulder.EmberPale : UiKit.Ink;
        body.AddChild(UiKit.Label(kicker ?? "CHAPTER " + Numerals[index] + "  ·  " + ch.Region.ToUpperInvariant(),
            20, final ? Smoulder.Ember : UiKit.Brown, font: UiKit.HeavyFont));
        var heading = UiKit.Title(ch.Title, 44);
        heading.HorizontalAlignment = HorizontalAlignment.Left;
        body.AddChild(heading);
        var label = UiKit.Label(text ?? ch.Text, 25, ink, font: UiKit.BodyFont);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Starts fully hidden so the entrance tween can type it out.
        label.VisibleRatio = 0;
        body.AddChild(label);
        row.AddChild(body);
        card.AddChild(row);
        var column = UiKit.VBox(0, BoxContainer.AlignmentMode.End);
        column.MouseFilter = MouseFilterEnum.Ignore;
        column.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // End alignment plus this offset seats the card 28 px above the bottom edge.
        column.OffsetBottom = -28;
        var spread = UiKit.HBox(0, BoxContainer.AlignmentMode.Center);
        spread.AddChild(card);
        column.AddChild(spread);
        page.AddChild(column);
        // The page rises into place, then its text types itself out.
        page.Position = new Vector2(0, 420);
        var enter = page.CreateTween();
        enter.TweenProperty(page, "position:y", 0f, 0.6).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        enter.TweenProperty(label, "visible_ratio", 1f, label.Text.Length * 0.022f);
        return (page, label, enter);
    }

    /// <summary>
    /// The dawn: the key art's layers and rising embers. The holder breathes in
    /// <see cref="_Process"/> around the centre of the screen.
    /// </summary>
    private Control BuildDawn()
    {
        // The two art layers stack in order, with the front layer drawn over the dawn sky. The
        // pivot at the screen centre makes the breathing scale in _Process grow outward evenly.
        var holder = new Control { MouseFilter = MouseFilterEnum.Ignore };
        holder.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        holder.PivotOffset = Screen / 2;
        foreach (var layer in new[] { "keyart_dawn.jpg", "keyart_front.png" })
        {
            var part = new TextureRect
            {
                Texture = GD.Load<Texture2D>("res://textures/home/" + layer),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            part.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            holder.AddChild(part);
        }
        var flakes = Smoulder.Embers(Screen.X * 0.70f, 40);
        // The embers rise from 10 px below the bottom edge across a span of 70% of the screen
        // width.
        flakes.Position = new Vector2(Screen.X * 0.5f, Screen.Y + 10);
        flakes.ColorRamp = Ramp(new Color(1, 0.85f, 0.50f), new Color(1, 0.6f, 0.25f));
        holder.AddChild(flakes);
        return holder;
    }

    /// <summary>
    /// A new Gradient already has stops at 0 and 1. These are made transparent, and a full-alpha
    /// `a` is added at 0.15, so each particle fades in quickly, then shifts toward `b` as it fades
    /// out.
    /// </summary>
    private static Gradient Ramp(Color a, Color b)
    {
        var g = new Gradient();
        g.SetColor(0, a with { A = 0 });
        g.SetColor(1, b with { A = 0 });
        g.AddPoint(0.15f, a);
        return g;
    }

    private async Task Epilogue()
    {
        // Setting both layers here covers a start at the epilogue, where the dawn is still hidden
        // and the curtain still opaque.
        dawn.Modulate = Colors.White;
        black.Color = Colors.Black with { A = 0 };
        // Scrim for the text.
        var scrim = new Gradient();
        scrim.SetColor(0, new Color(0.05f, 0.04f, 0.12f, 0.6f));
        scrim.SetColor(1, new Color(0.05f, 0.04f, 0.12f, 0));
        scrim.AddPoint(0.6f, new Color(0.05f, 0.04f, 0.12f, 0.35f));
        var band = new TextureRect
        {
            Texture = new GradientTexture2D { Gradient = scrim, Width = 4, Height = 128, FillTo = new Vector2(0, 1) },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore, Modulate = Colors.Transparent,
            Position = Vector2.Zero, Size = new Vector2(Screen.X, Screen.Y * 0.55f),
        };
        content.AddChild(band);
        Fade(band, 1.0f);

        var col = UiKit.VBox(14, BoxContainer.AlignmentMode.Center);
        col.MouseFilter = MouseFilterEnum.Ignore;
        // The lines sit in the middle 76% of the width, 28 px from the top, within the top 38% of
        // the height.
        col.Position = new Vector2(Screen.X * 0.12f, 28);
        col.Size = new Vector2(Screen.X * 0.76f, Screen.Y * 0.38f);
        content.AddChild(col);
        var lines = App.I.Story.Epilogue;
        var labels = new List<Label>();
        for (var i = 0; i < lines.Count; i++)
        {
            // The first epilogue line is the heading; the rest are outlined cream lines.
            var l = i == 0 ? UiKit.Title(lines[i], 58) : UiKit.Label(lines[i], 28,
                UiKit.Cream, font: UiKit.HeavyFont, outline: 8, outlineColor: new Color(0.1f, 0.06f, 0.15f),
                align: HorizontalAlignment.Center);
            l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            l.Modulate = Colors.Transparent;
            col.AddChild(l);
            labels.Add(l);
        }
        // Each line fades in over 1 s and the next one follows 2.6 s later. Forcing it white
        // afterwards makes a hurried line fully visible at once. With four lines, the whole
        // epilogue takes 1.2 + 4 × 2.6 + 4 = 15.6 s before the 0.6 s clear.
        await Wait(1.2f);
        foreach (var l in labels)
        {
            Fade(l, 1.0f);
            await Wait(2.6f);
            l.Modulate = Colors.White;
        }
        await Wait(4.0f);
        await Clear(0.6f);
    }

    // --- 4. The record ------------------------------------------------------------------

    /// <summary>
    /// The war record: the kill book, the war in numbers and a row of honours, the
    /// counts running up from zero once the scroll has unfolded.
    /// </summary>
    private async Task Record()
    {
        var catalog = App.I.Catalog;
        var r = profile.Record;
        // Shades the scene to 55% so the parchment stands out.
        dim.CreateTween().TweenProperty(dim, "color:a", 0.55f, 0.6);
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        content.AddChild(center);
        var scroll = UiKit.Panel(PanelStyle.Parchment);
        scroll.MouseFilter = MouseFilterEnum.Ignore;
        center.AddChild(scroll);
        var col = UiKit.VBox(10, BoxContainer.AlignmentMode.Center);
        // At most 1180 px wide, and 120 px narrower than the screen; a 1280 px screen gives 1160.
        col.CustomMinimumSize = new Vector2(MathF.Min(1180, Screen.X - 120), 0);
        scroll.AddChild(col);
        col.AddChild(UiKit.Title("The Chronicle of the War", 42));

        var total = UiKit.Title("0", 62, UiKit.Red);
        var headline = UiKit.HBox(14, BoxContainer.AlignmentMode.Center);
        headline.AddChild(UiKit.Icon("skull", 58));
        headline.AddChild(total);
        headline.AddChild(UiKit.Label("foes vanquished", 30, UiKit.Brown, font: UiKit.HeavyFont));
        col.AddChild(headline);

        // The vanquished appear one at a time, tallied the moment their name-plate lands.
        var row = new GridContainer { Columns = 10, SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        row.AddThemeConstantOverride("h_separation", 10);
        row.AddThemeConstantOverride("v_separation", 4);
        col.AddChild(row);
        var cells = new List<(Control Cell, Label Count, int Amount)>();
        // An enemy is listed if it was killed or has been seen, so a seen-only enemy shows a count
        // of 0. The cells follow the catalog's order.
        foreach (var e in catalog.Enemies.Values
                     .Where(e => r.Kills.ContainsKey(e.Id) || profile.Seen.Contains("enemy:" + e.Id)))
        {
            var amount = r.Kills.GetValueOrDefault(e.Id);
            var cell = UiKit.VBox(0, BoxContainer.AlignmentMode.Center);
            var plate = new PanelContainer
            {
                CustomMinimumSize = new Vector2(92, 76), MouseFilter = MouseFilterEnum.Ignore,
            };
            // Bosses get a brighter plate and a thicker, darker gold border: 3 px instead of 2.
            plate.AddThemeStyleboxOverride("panel", UiKit.Flat(
                e.Boss ? new Color(0.98f, 0.86f, 0.50f) : new Color(0.93f, 0.85f, 0.68f),
                e.Boss ? UiKit.GoldDark : new Color(0.75f, 0.62f, 0.42f), e.Boss ? 3 : 2, 12));
            var figure = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
            figure.AddChild(UiKit.Picture(e.Id, e.Boss ? 70 : 60));
            plate.AddChild(figure);
            cell.AddChild(plate);
            var count = UiKit.Label("0", 20, e.Boss ? UiKit.GoldDark : UiKit.Ink,
                font: UiKit.HeavyFont, align: HorizontalAlignment.Center);
            cell.AddChild(count);
            // Each cell stays invisible until the tally tween's callback reveals it.
            cell.Modulate = Colors.Transparent;
            row.AddChild(cell);
            cells.Add((cell, count, amount));
        }

        // The war by numbers.
        var stats = new GridContainer { Columns = 4, SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        stats.AddThemeConstantOverride("h_separation", 28);
        stats.AddThemeConstantOverride("v_separation", 4);
        col.AddChild(stats);
        var stars = Progression.TotalStars(profile);
        var flawless = profile.Levels.Values.Count(l => l.Stars >= 3);
        // The larger of battle time and total play time, so the time shown is never below the time
        // spent in battle.
        var warTime = TimeSpan.FromSeconds(Math.Max(r.BattleSeconds, profile.PlaySeconds));
        var counters = new List<(Label Label, int Value, Func<int, string> Format)>();

        void Tally(string icon, int value, string caption, Func<int, string> format = null)
        {
            var line = UiKit.HBox(8);
            line.AddChild(UiKit.Icon(icon, 36));
            var words = UiKit.VBox(-6);
            var number = UiKit.Label("0", 26, UiKit.Ink, font: UiKit.HeavyFont);
            words.AddChild(number);
            words.AddChild(UiKit.Label(caption, 17, UiKit.Brown, font: UiKit.BodyFont));
            line.AddChild(words);
            stats.AddChild(line);
            // Counts default to the thousands-separated format; each tally line starts at "0"
            // until the tween runs.
            counters.Add((number, value, format ?? (n => UiKit.Thousands(n))));
        }

        Tally("swords", r.Victories, "victories in " + UiKit.Thousands(r.Battles) + " battles");
        Tally("star", stars, $"stars of {catalog.Levels.Count * 3}  ·  {flawless} flawless");
        Tally("upgrade", r.TowersBuilt.Values.Sum(), "towers raised  ·  " + UiKit.Thousands(r.Upgrades) + " upgrades");
        // Clamped before the cast so that a total beyond int range shows as int.MaxValue.
        Tally("coin", (int)Math.Min(int.MaxValue, r.GoldEarned), "gold won from the horde");
        Tally("heart", r.LivesLost, "lives lost at the gates");
        Tally("stat_special", r.HeroSpecials, "hero specials unleashed");
        Tally("meteor", r.PowerupsCast + r.ConsumablesUsed, "powers and charges cast");
        // Minutes are shown as hours and minutes from an hour up: 135 gives "2h 15m", 60 gives "1h
        // 00m" and 45 gives "45m".
        Tally("wave", (int)warTime.TotalMinutes, "time at war", n =>
            n >= 60 ? (n / 60) + "h " + (n % 60).ToString("00") + "m" : n + "m");

        // The honours: the favourite tower, the champion, the closest call and the fiercest battle.
        var honours = UiKit.HBox(26, BoxContainer.AlignmentMode.Center);
        col.AddChild(honours);
        // The tower built most often; on a tie, the first in the dictionary's order wins. The
        // honour is shown only if the tower is in the catalog, using its third-tier art.
        var favourite = r.TowersBuilt.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault();
        if (favourite != null && catalog.Towers.TryGetValue(favourite, out var fav))
            honours.AddChild(Honour(UiKit.Picture("tower_" + favourite + "_3", 64),
                "Favourite tower", $"{fav.Name} ×{r.TowersBuilt[favourite]}"));
        var champion = Champion();
        if (champion != null)
            honours.AddChild(Honour(UiKit.Picture(champion.Id, 64), "Champion",
                $"{champion.Name}  ·  {r.HeroBattles.GetValueOrDefault(champion.Id)} battles"));
        // A level of 0 means no closest call was recorded. The same holds for the fiercest battle
        // below, and a level missing from the catalog shows no name.
        if (r.ClosestCallLevel > 0)
            honours.AddChild(Honour(UiKit.Icon("heart", 52), "Closest call",
                $"{catalog.Level(r.ClosestCallLevel)?.Name}  ·  {r.ClosestCallLives} "
                + (r.ClosestCallLives == 1 ? "life" : "lives") + " left"));
        if (r.BloodiestLevel > 0)
            honours.AddChild(Honour(UiKit.Icon("skull", 52), "Fiercest battle",
                catalog.Level(r.BloodiestLevel)?.Name + "  ·  " + UiKit.Thousands(r.BloodiestKills) + " foes"));

        // When the tallies began well after the profile was made, say so.
        if (r.Since is { } since && since > profile.CreatedUtc.AddMinutes(10))
            col.AddChild(UiKit.Label(
                $"Battle tallies kept since {since.ToLocalTime():d MMMM yyyy}.",
                16, UiKit.Dim, font: UiKit.BodyFont, align: HorizontalAlignment.Center));

        // The scroll unfolds, then the counts run.
        scroll.Modulate = Colors.Transparent;
        // One frame lets the containers lay out, so the scroll has a real size before its pivot is
        // set to its top centre. It then unfolds downward from 5% of its height while fading in
        // over 0.25 s.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        scroll.PivotOffset = new Vector2(scroll.Size.X / 2, 0);
        scroll.Scale = new Vector2(1, 0.05f);
        var open = scroll.CreateTween().SetParallel();
        open.TweenProperty(scroll, "modulate:a", 1f, 0.25);
        open.TweenProperty(scroll, "scale:y", 1f, 0.7).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        App.I.Audio.Play("page");
        // The sequence runs like this: wait 0.7 s for the unfold, count the total up over 2.2 s,
        // play the coins sound, then reveal each cell 0.08 s after the one before, each counting
        // up over 0.6 s. With 20 cells, the coins sound plays at 2.9 s and the last cell appears
        // at 4.42 s.
        var t = CreateTween();
        t.TweenInterval(0.7);
        t.TweenMethod(Callable.From<int>(n => total.Text = UiKit.Thousands(n)),
            0, r.TotalKills, 2.2).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        t.TweenCallback(Callable.From(() => App.I.Audio.Play("coins")));
        foreach (var (cell, count, amount) in cells)
        {
            t.TweenCallback(Callable.From(() =>
            {
                cell.Modulate = Colors.White;
                UiKit.PopIn(cell, 0, 0.45f);
                cell.CreateTween().TweenMethod(Callable.From<int>(n => count.Text = UiKit.Thousands(n)),
                    0, amount, 0.6);
                App.I.Audio.Play("pop", -10, 0.06f);
            }));
            t.TweenInterval(0.08);
        }
        // Parallel() ties each counter to the last step before it, so all the stat counters start
        // together 0.2 s into the final 0.08 s gap and run for 1.4 s. In the 20-cell example they
        // run from 4.62 s to 6.02 s.
        foreach (var (label, value, format) in counters)
            t.Parallel().TweenMethod(Callable.From<int>(n => label.Text = format(n)),
                0, value, 1.4).SetDelay(0.2);
        await Continue(col);
        // The sequence is killed on leaving, so counts still running stop where they are before
        // the scroll fades.
        t.Kill();
        await Clear(0.5f);
    }

    /// <summary>
    /// A row with a 64 px framed picture on the left and a small caption over a larger line of
    /// text.
    /// </summary>
    private static Control Honour(Control picture, string title, string text)
    {
        var row = UiKit.HBox(8);
        var frame = new CenterContainer { CustomMinimumSize = new Vector2(64, 64), MouseFilter = MouseFilterEnum.Ignore };
        frame.AddChild(picture);
        row.AddChild(frame);
        var words = UiKit.VBox(-4);
        words.AddChild(UiKit.Label(title, 16, UiKit.Brown, font: UiKit.HeavyFont));
        words.AddChild(UiKit.Label(text, 20, UiKit.Ink, font: UiKit.HeavyFont));
        row.AddChild(words);
        return row;
    }

    /// <summary>The hero fought with most often, or else the most experienced one.</summary>
    private HeroDef Champion()
    {
        var heroes = App.I.Catalog.HeroList;
        var best = profile.Record.HeroBattles.OrderByDescending(kv => kv.Value)
            .Select(kv => kv.Key).FirstOrDefault()
            ?? profile.Heroes.OrderByDescending(kv => kv.Value.Xp)
                .Select(kv => kv.Key).FirstOrDefault();
        return heroes.FirstOrDefault(h => h.Id == best);
    }

    // --- 5. The heroes ------------------------------------------------------------------

    /// <summary>
    ///     The roster of heroes the player has, standing in a row and cheering, with the
    ///     champion drawn larger and haloed.
    /// </summary>
    private async Task Heroes()
    {
        // The scene lightens from the record's shade to 20%.
        dim.CreateTween().TweenProperty(dim, "color:a", 0.20f, 0.6);
        // A hero joins the roster if it is unlocked or the profile already holds an entry for it.
        var roster = App.I.Catalog.HeroList
            .Where(h => Progression.IsHeroUnlocked(profile, h) || profile.Heroes.ContainsKey(h.Id))
            .ToList();
        var champion = Champion();
        var col = UiKit.VBox(8, BoxContainer.AlignmentMode.End);
        col.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        col.OffsetBottom = -26;
        col.MouseFilter = MouseFilterEnum.Ignore;
        content.AddChild(col);
        var heading = UiKit.Title("Heroes of the Realm", 52);
        heading.Modulate = Colors.Transparent;
        col.AddChild(heading);
        col.AddChild(UiKit.Spacer(0, 0, expand: true)); // Everything below the title meets at the foot.
        var row = UiKit.HBox(6, BoxContainer.AlignmentMode.Center);
        row.MouseFilter = MouseFilterEnum.Ignore;
        col.AddChild(row);
        // Cards fit the screen width: a card is 0.62 times its height wide, and its height is at
        // most 210. On a 1280 px screen, 8 heroes give 1200 / 8 × 1.5 = 225, capped to 210, while
        // 12 heroes give 150.
        var cardHeight = MathF.Min(210, (Screen.X - 80) / Math.Max(1, roster.Count) * 1.5f);
        var cards = new List<Control>();
        for (var i = 0; i < roster.Count; i++)
        {
            var h = roster[i];
            // Both this and Champion come from the same catalog list, so comparing references
            // finds the champion.
            var isChampion = h == champion;
            var panel = UiKit.VBox(0, BoxContainer.AlignmentMode.End);
            panel.MouseFilter = MouseFilterEnum.Ignore;
            // The champion is drawn 18% larger. The stage is 0.62 as wide as it is tall, and
            // 0.31·height is its horizontal centre.
            var height = cardHeight * (isChampion ? 1.18f : 1f);
            var stage = new Control { CustomMinimumSize = new Vector2(height * 0.62f, height), MouseFilter = MouseFilterEnum.Ignore };
            // The figure holds the halo and the picture. It is the first child of the stage, so
            // _Process bounces it while the stage keeps its place in the row.
            var figure = new Control { MouseFilter = MouseFilterEnum.Ignore, Size = stage.CustomMinimumSize };
            if (isChampion)
            {
                var halo = UiKit.Icon("glow", height * 1.2f);
                // The halo is 1.2·height square and centred on (0.31, 0.5)·height, the middle of the
                // stage.
                halo.Position = new Vector2(height * 0.31f - height * 0.6f, height * 0.5f - height * 0.6f);
                figure.AddChild(halo);
            }
            var pic = UiKit.Picture(h.Id, height);
            // The heroes' bodies do not sit at the centre of their pictures: centre each
            // on the visible part of its art so the row stands on a common axis.
            var horizontalOffset = 0f;
            if (pic.Texture is { } artwork)
            {
                var image = artwork.GetImage();
                // Compressed images are decompressed first because the used rectangle is read from
                // the pixels.
                if (image.IsCompressed()) image.Decompress();
                var visible = image.GetUsedRect();
                if (visible.HasArea())
                    horizontalOffset = (image.GetWidth() / 2f - visible.GetCenter().X)
                        * pic.CustomMinimumSize.X / image.GetWidth();
            }
            pic.Position = new Vector2(height * 0.31f - pic.CustomMinimumSize.X / 2f + horizontalOffset, 0);
            figure.AddChild(pic);
            stage.AddChild(figure);
            panel.AddChild(stage);
            // The champion's second line reads "Champion"; every other hero shows its level
            // derived from its Xp.
            foreach (var (name, size) in new[] { (h.Name, isChampion ? 26 : 22), (isChampion ? "Champion" : $"Lv {Progression.HeroLevel(profile.Hero(h.Id).Xp)}", 17) })
            {
                var l = UiKit.HudLabel(name, size, isChampion ? UiKit.Gold : UiKit.Cream);
                l.HorizontalAlignment = HorizontalAlignment.Center;
                panel.AddChild(l);
            }
            panel.Modulate = Colors.Transparent;
            row.AddChild(panel);
            cards.Add(panel);
            // Phases 0.8 rad apart keep neighbouring heroes from hopping in unison.
            cheering.Add((stage, i * 0.8f));
        }
        Fade(heading, 0.8f);
        await Wait(0.6f);
        foreach (var hero in cards)
        {
            hero.Modulate = Colors.White;
            UiKit.PopIn(hero, 0, 0.35f);
            App.I.Audio.Play("select", -6, 0.06f);
            // The cards appear 0.22 s apart on a timer rather than through Wait, so a click does
            // not speed up the parade.
            await ToSignal(GetTree().CreateTimer(0.22), SceneTreeTimer.SignalName.Timeout);
        }
        App.I.Audio.Play("star");
        await Continue(col);
        // The list is emptied before Clear frees the stages. _Process also skips stages that are
        // no longer valid.
        cheering.Clear();
        await Clear(0.5f);
    }

    // --- 6. The credits -----------------------------------------------------------------

    private async Task Credits()
    {
        var story = App.I.Story;
        // The shade is lifted entirely for the credits.
        dim.CreateTween().TweenProperty(dim, "color:a", 0f, 0.8);
        var band = new TextureRect
        {
            Texture = new GradientTexture2D { Gradient = BandGradient(), Width = 256, Height = 4 },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore, Modulate = Colors.Transparent,
        };
        band.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        content.AddChild(band);
        Fade(band, 1.0f);

        var roll = UiKit.VBox(8, BoxContainer.AlignmentMode.Center);
        roll.MouseFilter = MouseFilterEnum.Ignore;
        // The roll spans the screen width; its height comes from its content after layout.
        roll.Size = new Vector2(Screen.X, 0);
        content.AddChild(roll);
        roll.AddChild(UiKit.Title("Spell & Stone", 76));
        var mark = UiKit.Picture("logo_flourish", 60);
        mark.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        roll.AddChild(mark);
        roll.AddChild(UiKit.Spacer(0, 40));

        // Credit groups with no names are left out, as is the group whose role matches the title
        // already shown at the top.
        foreach (var credit in story.Credits.Where(c => c.Names.Length > 0 && c.Role != "Spell & Stone"))
        {
            roll.AddChild(UiKit.Label(credit.Role.ToUpperInvariant(), 20, UiKit.Gold, font: UiKit.HeavyFont,
                align: HorizontalAlignment.Center));
            foreach (var name in credit.Names)
                roll.AddChild(UiKit.Label(name, 30, UiKit.Cream, font: UiKit.HeavyFont,
                    outline: 6, outlineColor: UiKit.Ink, align: HorizontalAlignment.Center));
            roll.AddChild(UiKit.Spacer(0, 26));
        }
        roll.AddChild(UiKit.Label("THE HEROES", 20, UiKit.Gold, font: UiKit.HeavyFont, align: HorizontalAlignment.Center));
        foreach (var hero in App.I.Catalog.HeroList)
            roll.AddChild(UiKit.Label(hero.Name + " " + hero.Title, 26, UiKit.Cream, font: UiKit.HeavyFont,
                outline: 6, outlineColor: UiKit.Ink, align: HorizontalAlignment.Center));
        roll.AddChild(UiKit.Spacer(0, 26));
        roll.AddChild(UiKit.Label("AND THE VILLAIN", 20, Smoulder.Ember, font: UiKit.HeavyFont,
            align: HorizontalAlignment.Center));
        roll.AddChild(UiKit.Label(story.VillainFullName, 26, Smoulder.EmberPale, font: UiKit.HeavyFont,
            outline: 6, outlineColor: UiKit.Ink, align: HorizontalAlignment.Center));
        roll.AddChild(UiKit.Spacer(0, 60));
        roll.AddChild(UiKit.Title("Thank you for playing", 46));

        // Roll. Position is set after layout, so measure first.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var view = Screen;
        // The roll starts 20 px below the screen. The distance, the roll's height plus the screen
        // height plus 40, ends it 20 px above the top edge. At 70 px/s, a 2000 px roll on a 720 px
        // screen takes about 39 s.
        roll.Position = new Vector2(0, view.Y + 20);
        var distance = roll.Size.Y + view.Y + 40;
        var seconds = skipAll ? 0.01f : distance / 70f;
        // Clicks do not end the roll. Holding the left button plays it five times faster instead,
        // and hurry is only reset here.
        hurry = false;
        var t = 0f;
        while (t < seconds && IsInsideTree())
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            var dt = (float)GetProcessDeltaTime() * (Input.IsMouseButtonPressed(MouseButton.Left) ? 5 : 1);
            t += dt;
            roll.Position = new Vector2(0, view.Y + 20 - distance * Math.Clamp(t / seconds, 0, 1));
        }
        // Freed once it has fully scrolled off.
        roll.QueueFree();

        // The close.
        var end = Centered(12);
        end.AddChild(UiKit.Label("THE REALM HONOURS YOU AS", 22, UiKit.Cream, font: UiKit.HeavyFont,
            outline: 6, outlineColor: UiKit.Ink, align: HorizontalAlignment.Center));
        end.AddChild(UiKit.Title("Defender of the Realm", 64));
        // The gift line appears only on the run that granted the gems.
        if (gift > 0)
        {
            var r = UiKit.HBox(10, BoxContainer.AlignmentMode.Center);
            r.AddChild(UiKit.Icon("gem", 46));
            r.AddChild(UiKit.HudLabel($"+{gift} gems, a gift from the grateful kingdom", 28, UiKit.Gem));
            end.AddChild(r);
        }
        // The hint toward Expert is left out for players already on Expert.
        if (profile.Difficulty != Difficulty.Expert)
            end.AddChild(UiKit.Label("The realm is safe… for now. Expert difficulty awaits the bold.",
                22, UiKit.Cream, font: UiKit.BodyFont, outline: 6, outlineColor: UiKit.Ink,
                align: HorizontalAlignment.Center));
        end.Modulate = Colors.Transparent;
        Fade(end, 0.8f);
        App.I.Audio.Play("gem");

        // This button is awaited even after a skip, since it alone ends the chronicle; the Skip
        // button is hidden by now.
        proceed = new TaskCompletionSource();
        var row = UiKit.HBox(0, BoxContainer.AlignmentMode.Center);
        row.AddChild(UiKit.Button("Return to the Realm", ButtonStyle.Gold, new(340, 76),
            () => proceed.TrySetResult(), fontSize: 30));
        end.AddChild(row);
        await proceed.Task;

        var fadeOut = CreateTween();
        // Fading the chronicle's own modulate fades every layer beneath it together.
        fadeOut.TweenProperty(this, "modulate:a", 0f, 0.8);
        await ToSignal(fadeOut, Tween.SignalName.Finished);

        App.I.Audio.Music("map", 1.5f);
        // onDone runs before QueueFree, while the chronicle is still in the tree.
        onDone?.Invoke();
        QueueFree();
    }

    /// <summary>
    /// Two clear end stops and two 0.55-alpha stops at 0.3 and 0.7 form a flat dark band in the
    /// middle of the gradient.
    /// </summary>
    private static Gradient BandGradient()
    {
        var g = new Gradient();
        g.SetColor(0, new Color(0.04f, 0.03f, 0.08f, 0));
        g.SetColor(1, new Color(0.04f, 0.03f, 0.08f, 0));
        g.AddPoint(0.3f, new Color(0.04f, 0.03f, 0.08f, 0.55f));
        g.AddPoint(0.7f, new Color(0.04f, 0.03f, 0.08f, 0.55f));
        return g;
    }
}
