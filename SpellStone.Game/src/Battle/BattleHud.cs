/*
 * Builds and runs the battle heads-up display on top of a BattleSim. Init lays out the lives, gold
 * and wave counters, the speed and pause buttons, the hero and powerup tray, the consumable bag, a
 * toast label and one wave flag per path. Most buttons only raise C# events; the owner acts on
 * them and calls back through SetArmed, SetSpeed, Toast and WaveBanner. _Process polls the sim
 * each frame to refresh text, cooldown rings, disabled states and flag placement, and does nothing
 * until Init has set sim. IsOverUi lets the owner tell whether a screen point belongs to the HUD
 * or to the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SpellStone.Game.Ui;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Battle;

public partial class BattleHud : Control
{
    BattleSim sim = null!;
    /// <summary>
    /// Maps a world position to screen coordinates; used only to place the wave flags.
    /// </summary>
    Func<Vector2, Vector2> worldToScreen = null!;

    /// <summary>
    /// Assigned through the out parameters of UiKit.Counter in Init and refreshed by _Process.
    /// </summary>
    Label lives = null!, gold = null!, wave = null!, speedLabel = null!, toast = null!;
    Control heroBox = null!;
    Button heroButton = null!;
    CooldownRing heroRing = null!;
    HealthBarUi heroHp = null!;
    /// <summary>
    /// Readiness of the hero special on the previous frame, so PopIn plays only when it changes
    /// from not ready to ready. Starting true means no pop on the first frame.
    /// </summary>
    bool specialReady = true;
    HBoxContainer consumableRow = null!;
    Button bag = null!;
    /// <summary>
    /// The order of addition sets the hotkey index: hero button, hero special, then level powerups
    /// in level order. PressHotkey takes a zero-based index, while the digit badge shows index + 1.
    /// </summary>
    readonly List<Button> hotkeys = new();
    /// <summary>
    /// Keyed by powerup id, plus "special" for the hero special, so _Process and SetArmed can treat
    /// the special like a powerup.
    /// </summary>
    readonly Dictionary<string, (Button Button, CooldownRing Ring)> powerups = new();
    /// <summary>
    /// Holds only the consumables that had a positive count when Init ran.
    /// </summary>
    readonly Dictionary<string, (Button Button, Label Count)> consumables = new();
    readonly List<WaveFlag> flags = new();
    /// <summary>
    /// Regions that IsOverUi counts as HUD. Wave flags are tested through their own Covers method.
    /// </summary>
    readonly List<Control> blockers = new();

    public event Action? PauseRequested;
    public event Action? SpeedToggled;
    public event Action? HeroPressed;
    public event Action? HeroSpecialPressed;
    public event Action<string>? PowerupPressed;
    public event Action<string>? ConsumablePressed;
    public event Action? CallWavePressed;

    public void Init(BattleSim battle, Func<Vector2, Vector2> toScreen)
    {
        sim = battle;
        worldToScreen = toScreen;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The full-rect root ignores the mouse so clicks on empty HUD space still reach the world;
        // only the child buttons take input.
        MouseFilter = MouseFilterEnum.Ignore;
        Theme = UiKit.Theme;

        // Bars and trays go inside the safe-area container. The toast, banner and flags are added
        // to the root instead, so flags clamp against SafeArea.Rect themselves in _Process.
        var safe = SafeArea.Container(GetViewport());
        AddChild(safe);
        var ui = new Control { MouseFilter = MouseFilterEnum.Ignore };
        safe.AddChild(ui);

        // top bar
        var bar = UiKit.Panel(PanelStyle.Dark);
        bar.MouseFilter = MouseFilterEnum.Ignore;
        var counters = UiKit.HBox(22);
        // The starting texts are overwritten on the first _Process frame, because lastLives and
        // lastGold start at -1.
        counters.AddChild(UiKit.Counter("heart", "20", out lives));
        counters.AddChild(UiKit.Counter("coin", "0", out gold, 30, UiKit.Gold));
        counters.AddChild(UiKit.Counter("wave", "", out wave));
        if (battle.Loadout.Difficulty == Difficulty.Expert)
            counters.AddChild(UiKit.ExpertBadge());
        bar.AddChild(counters);
        ui.AddChild(bar);

        var topRight = UiKit.HBox(12);
        topRight.SetAnchorsPreset(LayoutPreset.TopRight);
        // Growing toward Begin makes the box extend leftward from its right anchor.
        topRight.GrowHorizontal = GrowDirection.Begin;
        var speed = UiKit.IconButton("speed", 80, ButtonStyle.Wood, onPressed: () => SpeedToggled?.Invoke());
        speedLabel = UiKit.HudLabel("1×", 22);
        // For the 80-pixel button this puts the multiplier label at (50, 50), near the
        // bottom-right corner.
        speedLabel.Position = new Vector2(speed.CustomMinimumSize.X - 30, speed.CustomMinimumSize.Y - 30);
        speed.AddChild(speedLabel);
        topRight.AddChild(speed);
        topRight.AddChild(UiKit.IconButton("pause", 80, ButtonStyle.Wood, onPressed: () => PauseRequested?.Invoke()));
        ui.AddChild(topRight);
        blockers.Add(topRight);

        // bottom tray
        var tray = UiKit.HBox(14);
        tray.SetAnchorsPreset(LayoutPreset.BottomLeft);
        tray.GrowVertical = GrowDirection.Begin;
        // Without a hero, heroBox, heroButton, heroRing and heroHp stay null. _Process reads them
        // only while sim.Hero is non-null, and SetArmed checks heroButton.
        var hero = sim.Hero?.Hero;
        if (hero != null)
        {
            heroBox = UiKit.VBox(4);
            heroButton = UiKit.IconButton(hero.Id, 100, ButtonStyle.Ink, () => HeroPressed?.Invoke(), hero.Name, true);
            heroRing = new CooldownRing();
            heroRing.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            heroButton.AddChild(heroRing);
            heroBox.AddChild(heroButton);
            heroHp = new HealthBarUi { CustomMinimumSize = new Vector2(heroButton.CustomMinimumSize.X, 12) };
            heroBox.AddChild(heroHp);
            // Any kind not listed falls back to the flame icon.
            var specialIcon = hero.Special.Kind switch
            {
                HeroSpecialKind.Bulwark => "special_bulwark",
                HeroSpecialKind.Volley => "special_volley",
                HeroSpecialKind.Leap => "special_leap",
                HeroSpecialKind.FrostNova => "special_nova",
                HeroSpecialKind.Sanctuary => "special_sanctuary",
                HeroSpecialKind.Flurry => "special_flurry",
                HeroSpecialKind.Treants => "special_grove",
                _ => "special_flame",
            };
            var special = UiKit.IconButton(specialIcon, 92, ButtonStyle.Ink, onPressed: () => HeroSpecialPressed?.Invoke(), tooltip: hero.Special.Name);
            special.SizeFlagsVertical = SizeFlags.ShrinkEnd;
            // Stored under "special" so its ring and disabled state are updated with the powerups,
            // and SetArmed can highlight it with that key.
            powerups["special"] = (special, AddRing(special));
            tray.AddChild(heroBox);
            tray.AddChild(special);
            AddHotkey(heroButton);
            AddHotkey(special);
        }
        foreach (var id in sim.Level.Powerups)
        {
            var def = sim.Catalog.Powerups[id];
            var b = UiKit.IconButton(id, 92, ButtonStyle.Ink, onPressed: () => PowerupPressed?.Invoke(id), tooltip: def.Name);
            b.SizeFlagsVertical = SizeFlags.ShrinkEnd;
            powerups[id] = (b, AddRing(b));
            tray.AddChild(b);
            AddHotkey(b);
        }
        ui.AddChild(tray);
        blockers.Add(tray);

        var bottomRight = UiKit.HBox(10);
        bottomRight.SetAnchorsPreset(LayoutPreset.BottomRight);
        bottomRight.GrowHorizontal = GrowDirection.Begin;
        bottomRight.GrowVertical = GrowDirection.Begin;
        consumableRow = UiKit.HBox(10);
        // Consumables with a count of zero get no button at all.
        foreach (var def in sim.Catalog.Consumables)
        {
            if (sim.ConsumableCount(def.Id) <= 0)
                continue;
            var b = UiKit.IconButton(def.Id, 80, ButtonStyle.Ink, onPressed: () => ConsumablePressed?.Invoke(def.Id), tooltip: def.Name);
            var count = UiKit.HudLabel("", 24, UiKit.Gold);
            count.Position = new Vector2(b.CustomMinimumSize.X - 26, b.CustomMinimumSize.Y - 32);
            b.AddChild(count);
            consumables[def.Id] = (b, count);
            consumableRow.AddChild(b);
        }
        consumableRow.Visible = false;
        bottomRight.AddChild(consumableRow);
        // The bag only toggles the consumable row locally and raises no event.
        bag = UiKit.IconButton("war_chest", 88, ButtonStyle.Wood, onPressed: () => consumableRow.Visible = !consumableRow.Visible, tooltip: "Items");
        // With no consumable buttons the bag is hidden.
        bag.Visible = consumables.Count > 0;
        bottomRight.AddChild(bag);
        ui.AddChild(bottomRight);
        blockers.Add(bottomRight);

        // toast
        toast = UiKit.Title("", 44);
        toast.SetAnchorsPreset(LayoutPreset.CenterTop);
        toast.Position = new Vector2(0, 120);
        toast.GrowHorizontal = GrowDirection.Both;
        // The toast starts fully transparent; Toast and WaveBanner drive its alpha.
        toast.Modulate = new Color(1, 1, 1, 0);
        AddChild(toast);

        // One flag per path, identified by the path index. _Process decides each frame which ones
        // show.
        for (int i = 0; i < sim.Paths.Length; i++)
        {
            var flag = new WaveFlag();
            flag.Init(i);
            // Every flag raises the same event without its path index.
            flag.Pressed += () => CallWavePressed?.Invoke();
            AddChild(flag);
            flags.Add(flag);
            blockers.Add(flag);
        }
    }

    static CooldownRing AddRing(Button b)
    {
        var r = new CooldownRing();
        r.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        b.AddChild(r);
        return r;
    }

    void AddHotkey(Button b)
    {
        hotkeys.Add(b);
        // The button is registered before this check, so hotkey indices stay the same even when no
        // digit badge is drawn. Badges are skipped on mobile and when the dev Shot is set with a
        // positive PixelsPerPoint.
        if (OS.HasFeature("mobile") || (App.I.Dev?.Shot != null && App.I.Dev.PixelsPerPoint > 0))
            return;
        var l = UiKit.HudLabel((hotkeys.Count).ToString(), 20, UiKit.Cream);
        l.Position = new Vector2(4, -4);
        l.MouseFilter = MouseFilterEnum.Ignore;
        b.AddChild(l);
    }

    /// <summary>
    /// Out-of-range, disabled or hidden buttons return false. Otherwise emitting Pressed runs the
    /// same lambda as a click, and the button squashes to 0.9 over 0.06 s before springing back
    /// over 0.12 s.
    /// </summary>
    public bool PressHotkey(int index)
    {
        if (index < 0 || index >= hotkeys.Count)
            return false;
        var b = hotkeys[index];
        if (b.Disabled || !b.IsVisibleInTree())
            return false;
        b.EmitSignal(BaseButton.SignalName.Pressed);
        // Centering the pivot makes the squash scale around the button's middle rather than its
        // top-left corner.
        b.PivotOffset = b.Size / 2;
        var tw = b.CreateTween();
        tw.TweenProperty(b, "scale", Vector2.One * 0.9f, 0.06f);
        tw.TweenProperty(b, "scale", Vector2.One, 0.12f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        return true;
    }

    /// <summary>
    /// A point counts as over the UI if it lies in any visible blocker. Any visible Control in the
    /// "modal" group also counts, wherever the point is.
    /// </summary>
    public bool IsOverUi(Vector2 screen)
    {
        foreach (var c in blockers)
        {
            if (!c.Visible)
                continue;
            if (c is WaveFlag flag ? flag.Covers(screen) : c.GetGlobalRect().HasPoint(screen))
                return true;
        }
        foreach (var node in GetTree().GetNodesInGroup("modal"))
            if (node is Control modal && modal.Visible)
                return true;
        return false;
    }

    public void SetSpeed(int speed) => speedLabel.Text = $"{speed}×";

    /// <summary>
    /// Brightens the button whose key matches and resets all others to white, so a key that matches
    /// nothing clears every highlight. The hero uses SelfModulate, so its cooldown ring and other
    /// children are not tinted.
    /// </summary>
    public void SetArmed(string key)
    {
        armedKey = key;
        foreach (var (k, (b, _)) in powerups)
            b.Modulate = key == k ? new Color(1.4f, 1.3f, 0.8f) : Colors.White;
        foreach (var (k, (b, _)) in consumables)
            b.Modulate = key == k ? new Color(1.4f, 1.3f, 0.8f) : Colors.White;
        if (heroButton != null)
            heroButton.SelfModulate = key == "hero" ? new Color(1.4f, 1.3f, 0.8f) : Colors.White;
    }

    string? armedKey;

    Control? waveBanner;

    /// <summary>
    /// Replaces any banner still on screen and hides the current toast at once. With wave 3 of 10
    /// the title reads "Wave 3 / 10"; with wave 10 of 10 and assault set it reads "Final Assault!".
    /// At most seven enemy portraits are shown, and a boss gets a red border plus an "approaches"
    /// line when the app catalog knows it.
    /// </summary>
    public void WaveBanner(int wave, int total, IReadOnlyList<string> enemies, string? boss, bool assault = false)
    {
        if (waveBanner != null && GodotObject.IsInstanceValid(waveBanner))
            waveBanner.QueueFree();
        toastTween?.Kill();
        // Killing the tween leaves the toast at whatever alpha it had, so its alpha is zeroed
        // explicitly.
        toast.Modulate = toast.Modulate with { A = 0 };
        var holder = new Control { MouseFilter = MouseFilterEnum.Ignore };
        holder.SetAnchorsPreset(LayoutPreset.CenterTop);
        AddChild(holder);
        waveBanner = holder;
        var col = UiKit.VBox(2, BoxContainer.AlignmentMode.Center);
        col.MouseFilter = MouseFilterEnum.Ignore;
        var title = wave >= total
            ? (assault ? "Final Assault!" : "Final Wave!")
            : (assault ? $"Assault {wave} / {total}" : $"Wave {wave} / {total}");
        col.AddChild(UiKit.Title(title, 44));
        var row = UiKit.HBox(6, BoxContainer.AlignmentMode.Center);
        foreach (var e in enemies.Take(7))
        {
            var cell = new Control
            {
                CustomMinimumSize = Vector2.One * 56,
                Size = Vector2.One * 56,
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            var bg = new Panel
            {
                Size = Vector2.One * 56,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            bg.AddThemeStyleboxOverride("panel", UiKit.Flat(
                UiKit.Parchment with { A = 0.92f },
                e == boss ? UiKit.Red : UiKit.GoldDark, 3, 28, 0));
            cell.AddChild(bg);
            var tex = UiKit.Portrait(e, 44);
            tex.Position = Vector2.One * 6;
            cell.AddChild(tex);
            row.AddChild(cell);
        }
        col.AddChild(row);
        if (boss != null && App.I.Catalog.Enemies.TryGetValue(boss, out var def))
            col.AddChild(UiKit.HudLabel($"{def.Name} approaches!", 26, UiKit.Red));
        holder.AddChild(col);

        // Deferred so the column has laid out its children before ResetSize measures it for
        // centering. The validity check covers a banner freed by a newer WaveBanner call in the
        // meantime.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(col))
                return;
            col.ResetSize();
            // An x of minus half the width centers the column on the holder's center-top anchor.
            col.Position = new Vector2(-col.Size.X / 2, 110);
            col.PivotOffset = col.Size / 2;
            col.Scale = Vector2.One * 0.7f;
            col.Modulate = Colors.Transparent;
            var tw = col.CreateTween();
            tw.TweenProperty(col, "modulate:a", 1f, 0.15f);
            tw.Parallel().TweenProperty(col, "scale", Vector2.One, 0.3f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            // The banner holds for 2.8 s with a boss and 1.8 s without, then fades out over 0.4 s
            // and frees its holder.
            tw.TweenInterval(boss != null ? 2.8f : 1.8f);
            tw.TweenProperty(col, "modulate:a", 0f, 0.4f);
            tw.TweenCallback(Callable.From(holder.QueueFree));
        }).CallDeferred();
    }

    Tween? toastTween;

    /// <summary>
    /// Killing the previous tween lets a new toast restart cleanly. With the default 2.2 s, the
    /// toast fades in over 0.15 s while it scales from 0.6 to 1 over 0.3 s, holds for 2.2 s and
    /// fades out over 0.4 s, about 2.9 s in all.
    /// </summary>
    public void Toast(string text, float seconds = 2.2f)
    {
        toast.Text = text;
        toast.PivotOffset = toast.Size / 2;
        toastTween?.Kill();
        var tw = toastTween = toast.CreateTween();
        toast.Scale = Vector2.One * 0.6f;
        tw.TweenProperty(toast, "modulate:a", 1f, 0.15f);
        tw.Parallel().TweenProperty(toast, "scale", Vector2.One, 0.3f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        tw.TweenInterval(seconds);
        tw.TweenProperty(toast, "modulate:a", 0f, 0.4f);
    }

    /// <summary>
    /// Pops the label to 1.3 times its size over 0.08 s, then eases back over 0.2 s, scaling around
    /// its center.
    /// </summary>
    public void Bump(Label label)
    {
        label.PivotOffset = label.Size / 2;
        var tw = label.CreateTween();
        tw.TweenProperty(label, "scale", Vector2.One * 1.3f, 0.08f);
        tw.TweenProperty(label, "scale", Vector2.One, 0.2f).SetTrans(Tween.TransitionType.Back);
    }

    /// <summary>
    /// The -1 sentinels make the first frame write both counters without playing Bump.
    /// </summary>
    int lastGold = -1, lastLives = -1;

    public override void _Process(double delta)
    {
        if (sim == null)
            return;
        if (sim.Gold != lastGold)
        {
            if (lastGold >= 0)
                Bump(gold);
            gold.Text = UiKit.Thousands(sim.Gold);
            lastGold = sim.Gold;
        }
        if (sim.Lives != lastLives)
        {
            if (lastLives >= 0)
                Bump(lives);
            lives.Text = sim.Lives.ToString();
            lives.AddThemeColorOverride("font_color", sim.Lives <= 5 ? UiKit.Red : UiKit.Cream);
            lastLives = sim.Lives;
        }
        // Levels with assault stages show the stage count. Otherwise the wave number is clamped to
        // at least 1, so "1/N" shows before the first wave starts.
        wave.Text = sim.Level.AssaultStages.Count > 0
                ? $"Assault {sim.AssaultStage}/{sim.Level.AssaultStages.Count}"
                : $"{Math.Max(1, sim.WaveNumber)}/{sim.WaveCount}";

        var hero = sim.Hero;
        if (hero != null)
        {
            heroHp.Set(hero.Dead ? 0 : hero.Hp / hero.MaxHp);
            // While the hero is dead the ring shows the respawn countdown; while alive it is
            // empty.
            heroRing.Set(hero.Dead ? hero.RespawnTimer : 0, hero.RespawnTime);
            heroButton.Disabled = hero.Dead;
            if (powerups.TryGetValue("special", out var specialUi))
            {
                // While the hero is dead the ring is held full at the total cooldown; otherwise it
                // shows the remaining SpecialCd.
                specialUi.Ring.Set(hero.Dead ? hero.SpecialCooldown : hero.SpecialCd, hero.SpecialCooldown);
                var ready = sim.CanUseHeroSpecial;
                specialUi.Button.Disabled = !ready;
                if (ready && !specialReady)
                    UiKit.PopIn(specialUi.Button);
                specialReady = ready;
            }
        }
        foreach (var id in sim.Level.Powerups)
        {
            // This indexer relies on Init having added a button for every level powerup.
            var (b, ring) = powerups[id];
            var cd = sim.PowerupCooldown(id);
            ring.Set(cd, sim.PowerupCooldownTotal(id));
            b.Disabled = cd > 0;
        }
        foreach (var (id, (b, count)) in consumables)
        {
            count.Text = sim.ConsumableCount(id).ToString();
            b.Disabled = !sim.CanUseConsumable(id);
        }

        var canWave = sim.CanCallWave;
        // The set of path indices used by the next wave; it is empty when a wave can't be called,
        // which hides every flag.
        var want = canWave ? sim.NextWavePaths().ToHashSet() : new HashSet<int>();
        var safeRect = SafeArea.Rect(GetViewport());
        var placed = new List<Vector2>();
        foreach (var f in flags)
        {
            var show = canWave && want.Contains(f.PathIndex);
            var path = sim.Paths[f.PathIndex];
            // The flag is anchored 10% along the path, capped at 260 units: a 1000-unit path gives
            // 100, and a 5000-unit path gives 260.
            var start = path.Sample(MathF.Min(260, path.Length * 0.1f)).V();
            var screen = worldToScreen(start);
            var size = f.Size;
            // Clamped inside the safe rect. Horizontally the margin is half the flag width plus
            // 10; vertically the margins are the full flag height plus 150 at the top and 110 at
            // the bottom, because the flag hangs from its bottom-center point.
            screen.X = Math.Clamp(screen.X, safeRect.Position.X + size.X / 2 + 10, safeRect.End.X - size.X / 2 - 10);
            screen.Y = Math.Clamp(screen.Y, safeRect.Position.Y + size.Y + 150, safeRect.End.Y - size.Y - 110);
            // A flag within 1.6 flag widths of one already placed is hidden, so paths that start
            // close together show one flag, and the lower path index wins.
            if (show && placed.Any(p => p.DistanceTo(screen) < size.X * 1.6f))
                show = false;
            f.Visible = show;
            if (show)
            {
                placed.Add(screen);
                f.Position = screen - new Vector2(size.X / 2, size.Y);
                // A countdown of -1 is passed before the first wave, when WaveNumber is still 0.
                f.SetCountdown(sim.WaveNumber == 0 ? -1 : sim.NextWaveTimer, sim.Level.NextWaveDelay, sim.NextWaveEnemies());
            }
        }
    }
}
