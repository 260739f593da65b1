using Godot;
using System;
using System.Linq;
using System.Text.Json;
using SpellStone.Game.Art;
using SpellStone.Game.Story;
using SpellStone.Game.Rooms;
using SpellStone.Meta;
using SpellStone.Sim.Data;

namespace SpellStone.Game;

public partial class App : Node
{
    const string SettingsFile = "user://settings.json";

    public static App I { get; private set; }
    public DataCatalog Catalog { get; private set; }
    public ArtLibrary Art { get; private set; }
    public StoryData Story { get; private set; }
    public SaveSlots Slots { get; private set; }
    public AudioService Audio { get; private set; }
    public SceneRouter Router { get; private set; }
    public FullGameStore Store { get; private set; }

    public Settings Settings { get; private set; } = new();
    public Profile Profile { get; private set; }
    public int Slot { get; private set; } = -1;

    // Handoff between scenes
    public int PendingLevel { get; set; } = 1;
    public Mission PendingMission { get; set; }
    public RewardSummary LastReward { get; set; }
    public int PendingStory { get; set; } = 0;

    public float PixelsPerPoint { get; private set; } = 1;
    public DevArgs Dev { get; private set; } = new();

    public override void _EnterTree()
    {
        I = this;
        // Command-line dev options are only honored in debug builds. Release builds always get
        // default DevArgs.
        Dev = OS.IsDebugBuild() ? DevArgs.Parse(OS.GetCmdlineUserArgs()) : new();
        Catalog = DataCatalog.Load(rel =>
        {
            string p = "res://data/" + rel;
            // A missing data file is passed back as null for the catalog to handle, rather than
            // read.
            return Godot.FileAccess.FileExists(p) ? Godot.FileAccess.GetFileAsString(p) : null;
        });
        Art = new ArtLibrary(Godot.FileAccess.GetFileAsString("res://data/art.json"));
        // This must run after Catalog loads, because the hero choice is checked against the loaded
        // hero ids.
        Dev.ResolveHero([.. Catalog.HeroList.Select(h => h.Id)]);
        Story = StoryData.Parse(Godot.FileAccess.GetFileAsString("res://data/story.json"));
        // Dev runs are disposable; never let one read or write the
        // player's own saves. `--map` counts alongside `--shot`
        // because an automated preview never should either.
        string dir = Dev.SaveDir;
        if (dir == null)
            dir = Dev.Shot == null && Dev.Map <= 0
                && !Dev.AchievementPreview.HasValue && !Dev.MalgrimCutscenes
                ? "user://saves" : "user://dev_saves";
        Slots = new SaveSlots(new GodotSaveStorage(dir), Catalog);
        // Settings load last, after Slots exists. Audio does not exist yet, so they are applied to
        // it in _Ready.
        LoadSettings();
    }

    public override void _Ready()
    {
        // The app keeps processing while the tree is paused, so Back, quitting and notifications
        // still work.
        ProcessMode = ProcessModeEnum.Always;
        // Closing the window goes through NotificationWMCloseRequest so the profile and settings
        // are saved first.
        GetTree().AutoAcceptQuit = false;
        // The viewport is full-rect under the mat's padding, so keyboard
        // Tab walks into controls the mat has scrolled out of sight.
        GetViewport().GuiFocusChanged += f => Ui.KeyboardFocus.Contain(GetViewport(), f);
        // Screenshot runs keep the window as it is, since ShowShot draws into its own viewport.
        if (Dev.Shot == null) ApplyDisplay();

        Audio = new() { Name = "Audio" };
        AddChild(Audio);
        Router = new() { Name = "Router" };
        AddChild(Router);
        Store = new() { Name = "Store" };
        AddChild(Store);
        // Audio only exists from here on, which is why SaveSettings calls Apply with a null check.
        Audio.Apply(Settings);
        if (Dev.Shot == null && Dev.Map == 0
            && !Dev.AchievementPreview.HasValue && !Dev.MalgrimCutscenes)
            Audio.CallDeferred(
                AudioService.MethodName.Intro, "home");

        UpdateScales();
        // Scales are worked out once now and again on every resize of the root window.
        GetTree().Root.SizeChanged += UpdateScales;
    }

    public static bool IsDesktop => OS.HasFeature("pc");
    public static string Version =>
        (string)ProjectSettings.GetSetting("application/config/version", "1.0");

    /// Short haptic; honored only on handhelds and when the setting is on.
    public void Vibrate(int ms = 40)
    {
        if (Settings.Haptics && Dev.Shot == null
            && OS.GetName() is "iOS" or "Android")
            Input.VibrateHandheld(ms);
    }

    public override void _Input(InputEvent e)
    {
        // Handled here rather than in _UnhandledKeyInput: a focused
        // button (Back, in most screens' top-right corner) swallows the
        // key as ui_cancel first, so the fallback rarely got to run.
        // Repeats are swallowed but ignored — Back is not autofire'd.
        if (e is InputEventKey k && k.Pressed && (k.Keycode == Key.Escape || k.PhysicalKeycode == Key.Escape))
        {
            // The key is marked handled before Back runs, so the same press never also reaches a
            // focused button as ui_cancel.
            GetViewport().SetInputAsHandled();
            if (!k.Echo) Back();
        }
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        // Echoes are dropped here so a held key neither repeats focus moves nor toggles fullscreen
        // over and over.
        if (e is not InputEventKey k || !k.Pressed || k.Echo) return;
        if (Ui.KeyboardFocus.Navigate(GetViewport(), e))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        if (!IsDesktop) return;
        // Both F11 and Alt+Enter toggle fullscreen, and only on desktop.
        if (k.Keycode != Key.F11 && !(k.Keycode == Key.Enter && k.AltPressed)) return;
        var m = DisplayServer.WindowGetMode();
        // The target is taken from the real window mode, not the setting, so a fullscreen change
        // made outside the game still flips correctly.
        bool full = m == DisplayServer.WindowMode.Fullscreen || m == DisplayServer.WindowMode.ExclusiveFullscreen;
        Settings.Fullscreen = !full;
        ApplyDisplay();
        SaveSettings();
        GetViewport().SetInputAsHandled();
    }

    public void Back()
    {
        if (Router.Busy) return;                 // nothing walks away mid-transition
        Control modal = GetTree().GetNodesInGroup("modal")
            .OfType<Control>().LastOrDefault(n => n.IsVisibleInTree());
        if (modal is Ui.Modal mo) { mo.Cancel(); return; }
        if (modal is RoomPanel rp) { rp.Close(); return; }
        if (modal is IBackHandler mh) { mh.Back(); return; }
        // Only the topmost visible modal is considered. A modal of an unknown kind blocks Back
        // entirely rather than letting the scene underneath react.
        if (modal != null) return;   // some other group's, not yet adopted
        (GetTree().CurrentScene as IBackHandler)?.Back();
    }

    public void ApplyDisplay()
    {
        if (!IsDesktop || DisplayServer.GetName() == "headless") return;
        var m = DisplayServer.WindowGetMode();
        bool full = m == DisplayServer.WindowMode.Fullscreen || m == DisplayServer.WindowMode.ExclusiveFullscreen;
        // The window mode is only set when it differs, which avoids resetting a window that is
        // already in the wanted state.
        if (Settings.Fullscreen != full)
            DisplayServer.WindowSetMode(
                Settings.Fullscreen ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Windowed);
        DisplayServer.WindowSetVsyncMode(Settings.VSync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
        // V-Sync off: cap the frame rate instead of spinning at 1000+ FPS,
        // which pegged the CPU for nothing on a turn-based game.
        Engine.MaxFps = Settings.VSync ? 0 : 240;
    }

    public void Quit()
    {
        SaveProfile();
        SaveSettings();
        ShutDown();
    }

    /// <summary>
    /// Quit after a beat, so the exit sting plays out instead of being
    /// cut short when the process — and the music bus — goes away.
    /// Handles queued before <see cref="Silence"/> might never get a
    /// frame to run, so quit on a timer rather than behind one.
    /// </summary>
    public async void ShutDown()
    {
        Audio.Silence();
        // The sting gets 0.25 seconds before the tree quits.
        await ToSignal(GetTree().CreateTimer(0.25), SceneTreeTimer.SignalName.Timeout);
        GetTree().Quit();
    }

    public override void _Notification(int what)
    {
        // Store can be null if a resume arrives before _Ready has created it.
        if (what == NotificationApplicationResumed)
            Store?.Refresh();
        // Both pausing and losing focus save, because a mobile app may be killed without a close
        // request.
        if (what == (int)NotificationApplicationPaused || what == (int)NotificationApplicationFocusOut)
            SaveProfile();
        if (what == (int)NotificationWMCloseRequest)
        {
            Quit();
        }
        if (what == (int)NotificationApplicationPaused || what == (int)NotificationApplicationFocusOut)
            if (Dev.Shot == null) FocusLost?.Invoke();
    }

    public event Action FocusLost;

    // --- physical pixels ------------------------------------------------

    public Vector2 ScreenPixels
    {
        get
        {
            // A dev size stands in for the real window, so layout matches the target device.
            if (Dev.Size is Vector2I s) return new Vector2(s.X, s.Y);
            if (DisplayServer.GetName() == "headless") return GetViewport().GetVisibleRect().Size;
            return DisplayServer.WindowGetSize();
        }
    }

    /// A design canvas of at least 1280x720: a window wider than 16:9
    /// keeps the height at 720 units and stretches the width, a narrower
    /// one keeps the width at 1280 and grows taller.
    public static Vector2 LogicalSize(Vector2 physical)
    {
        // The canvas is never smaller than 1280x720. For example, 1920x1080 gives exactly
        // 1280x720. A 2400x1080 window gives a ratio of about 2.22, so the canvas is 1600x720. A
        // 1024x768 window gives a ratio of about 1.33, so the canvas is 1280x960.
        float aspect = physical.X / physical.Y;
        return aspect >= 16.0f / 9.0f
            ? new((Mathf.Round(720 * aspect)), 720)
            : new(1280, Mathf.Round(1280 / aspect));
    }

    /// Renders one scene alone on the canvas at phone size (or the dev size)
    /// for screenshots. Purely cosmetic; used only when `--shot` is given.
    public void ShowShot(string scenePath)
    {
        Vector2I physical = Dev.Size ?? new Vector2I(2622, 1206);
        var viewport = new SubViewport
        {
            Size = physical,
            // A real (tall) window keeps its true proportions; the rest are
            // heightened to 16:9 so none cut anything off.
            Size2DOverride = (Vector2I)LogicalSize(physical),
            Size2DOverrideStretch = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.LinearWithMipmaps,
            Msaa2D = Viewport.Msaa.Msaa2X,
        };
        // The container shows the viewport at half scale, so a phone-sized render fits on a
        // desktop window.
        var container = new SubViewportContainer { Stretch = false, Scale = Vector2.One * 0.5f };
        container.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        container.AddChild(viewport);
        var tree = GetTree();
        // The current scene is freed so the shot scene renders alone.
        tree.CurrentScene?.QueueFree();
        tree.Root.AddChild(container);
        viewport.AddChild(GD.Load<PackedScene>(scenePath).Instantiate());
    }

    /// Sizes the art to the physical pixels per canvas unit, within set
    /// bounds, and works out the device's pixels per point.
    void UpdateScales()
    {
        Vector2 physical = ScreenPixels;
        Vector2 logical = Dev.Size != null
            ? LogicalSize(physical) : GetTree().Root.GetVisibleRect().Size;
        // A canvas with no height yields a zoom of 1 rather than a division by zero. For example,
        // 1080 physical rows over 720 units gives a zoom of 1.5. That sets WorldScale to 1.5 and
        // UiScale to 1.65, while 4K in a 720-unit canvas gives 3.0, which clamps to 2.5 and 3.0.
        float zoom = logical.Y > 0 ? physical.Y / logical.Y : 1;
        Art.WorldScale = Math.Clamp(zoom * 1.0f, 1.25f, 2.5f);
        Art.UiScale = Math.Clamp(zoom * 1.1f, 1.25f, 3.0f);
        // A dev override wins over any value the platform reports.
        PixelsPerPoint = Dev.PixelsPerPoint > 0 ? Dev.PixelsPerPoint
            : OS.GetName() == "iOS" ? DisplayServer.ScreenGetScale()
            : OS.GetName() == "Android" ? Mathf.Max(1, DisplayServer.ScreenGetDpi() / 160.0f)
            : 1;
    }

    /// Physical pixels per canvas unit; 1 while the canvas has no height.
    public float PixelsPerUnit
    {
        get
        {
            Vector2 physical = ScreenPixels;
            Vector2 logical = Dev.Size != null
                ? LogicalSize(physical) : GetTree().Root.GetVisibleRect().Size;
            // This is the same ratio UpdateScales uses as its zoom, before clamping.
            return logical.Y > 0 ? physical.Y / logical.Y : 1;
        }
    }

    /// Canvas units per point: the device's pixels per point over the
    /// physical pixels per canvas unit.
    public float UnitsPerPoint
    {
        get
        {
            Vector2 physical = ScreenPixels;
            Vector2 logical = Dev.Size != null
                ? LogicalSize(physical) : GetTree().Root.GetVisibleRect().Size;
            float scale = logical.Y > 0 ? physical.Y / logical.Y : 1;
            // For example, a pixels-per-point of 3 at a zoom of 1.5 gives 2 canvas units per
            // point.
            return PixelsPerPoint / scale;
        }
    }

    public void StartSlot(int slot, Profile profile)
    {
        Slot = slot; Profile = profile;
        Progression.RefreshDiscoveries(profile, Catalog);
        Achievements.AwardEligible(profile, Catalog);
        // The last slot is remembered in the settings, so it is saved along with them.
        Settings.LastSlot = slot;
        SaveSettings();
        SaveProfile();
    }

    /// Returns whether the change is committed to disk.
    public bool SaveProfile()
    {
        // Without a loaded slot there is nothing to write. That counts as success, so callers
        // never show a failure for it.
        if (Slot < 0 || Profile == null) return true;
        if (Slots.Save(Slot, Profile)) return true;
        SaveFailed();
        return false;
    }

    ulong lastSaveWarning;
    void SaveFailed()
    {
        // Saves happen often, so one lasting failure must not toast
        // and log on every one of them.
        var now = Time.GetTicksMsec();
        // A value of zero means no warning has been shown yet, so the first failure always
        // reports. After that, failures are silent for 30 seconds.
        if (lastSaveWarning != 0 && now - lastSaveWarning < 30000) return;
        lastSaveWarning = now;
        GD.PushError("Saving failed");
        Ui.Notice.Show(
            "Your progress couldn't be saved. Check there's free disk space; the game will keep trying.", 6);
    }

    public void LeaveSlot()
    {
        SaveProfile();
        // The profile is saved before the slot is cleared. In the other order, SaveProfile would
        // see no slot and skip the write.
        Slot = -1; Profile = null;
    }

    void LoadSettings()
    {
        if (!Godot.FileAccess.FileExists(SettingsFile)) return;
        // Unreadable or null JSON falls back to defaults instead of stopping start-up.
        try { Settings = JsonSerializer.Deserialize(Godot.FileAccess.GetFileAsString(SettingsFile), MetaJsonContext.Default.Settings) ?? new(); }
        catch (JsonException) { Settings = new(); }
    }

    public void SaveSettings()
    {
        // Audio is reapplied on every save, so changed volume settings take effect at once.
        Audio?.Apply(Settings);
        if (!new GodotSaveStorage("user://").Write("settings.json",
                JsonSerializer.Serialize(Settings, MetaJsonContext.Default.Settings)))
            SaveFailed();
    }
}
